// The file-system provider imports this namespace; nothing of it is used.
namespace ESMConstant
{
}
