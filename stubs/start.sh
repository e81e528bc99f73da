#!/usr/bin/env bash
# Starts C4Updater with the stand-ins of stubs/: the device tools on PATH, the devices under
# C4_DEVICE_DIR and the update server on 127.0.0.1 (C4_UPDATE_URL). Passes its arguments on,
# e.g. --professional or --development. Plug a device in with stubs/plug-device.sh.
set -eu
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/C4Updater.slnx" -nologo -v q
export PATH="$root/stubs/tools:$PATH"
export C4_DEVICE_DIR="${C4_DEVICE_DIR:-/tmp/c4_devices}"
export C4_UPDATE_URL="${C4_UPDATE_URL:-http://127.0.0.1:8765/latest}"
mkdir -p "$C4_DEVICE_DIR"
"$root/stubs/update-server/serve.sh" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
mono "$root/src/C4Updater/bin/Debug/net48/C4Updater.exe" "$@"
