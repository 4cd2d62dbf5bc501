# Sets the environment the agent runs in here: source it from the root (`. ./env.sh`).
export EsmDir="$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)/out"
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:$EsmDir/eventlog"
export MONO_REGISTRY_PATH="$EsmDir/registry"
export ESM_WMI_PORT="${ESM_WMI_PORT:-47135}"
