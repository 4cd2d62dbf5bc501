// The file-system provider's files import this namespace; nothing of it is used. It is declared
// here, in the assembly that imports it, because a namespace without types does not reach other
// assemblies.
namespace ESMConstant
{
}
