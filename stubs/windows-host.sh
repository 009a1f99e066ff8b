#!/bin/sh
# Stand-in for the Windows host: runs COMMAND with Mono's own event log and registry kept in one state
# folder, and HKLM SOFTWARE\Microsoft\Windows NT\CurrentVersion seeded from this machine.
# Usage: stubs/windows-host.sh COMMAND [ARG...]   (state folder: $WINDOWS_HOST_DIR, default $HOME/.windows-host)
state="${WINDOWS_HOST_DIR:-$HOME/.windows-host}"
export MONO_EVENTLOG_TYPE="local:$state/eventlog"
export MONO_REGISTRY_PATH="$state/registry"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows nt/currentversion"
if [ ! -f "$key/values.xml" ]; then
	mkdir -p "$key"
	version=$(. /etc/os-release && echo "$VERSION_ID")
	printf '<values>\n<value name="DisplayVersion"\ntype="string">%s</value>\n</values>\n' "$version" > "$key/values.xml"
fi
exec "$@"
