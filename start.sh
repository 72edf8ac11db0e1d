#!/bin/sh
# Starts the connector on Linux with the stand-ins of stubs/ first on PATH, in its Home folder.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here/stubs:$here/.tools:$PATH"
export MONO_IOMAP=all
home="${XDG_CONFIG_HOME:-$HOME/.config}/WellaZa"
mkdir -p "$home"
cd "$home" || exit 1
exec mono "$here/src/bin/Debug/net48/WellaZa.exe" "$@"
