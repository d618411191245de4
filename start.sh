#!/usr/bin/env bash
# Starts the relay stand-in on this terminal as the technician's console, offering the PrivaFen.exe
# given (else the one just built), and the client window in run/, whose C: folder stands in for
# drive C:. Without a display the window opens on Xvfb :77.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh >&2
offer=$(realpath "${1:-src/bin/Debug/net48/PrivaFen.exe}")
mkdir -p run/C:
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x900x24 >/dev/null 2>&1 & xvfb=$!
  export DISPLAY=:77; echo "no display: the window is on Xvfb :77" >&2
fi
(cd run && sleep 3 && MONO_IOMAP=all exec mono ../src/bin/Debug/net48/PrivaFen.exe) & client=$!
trap 'kill $client ${xvfb:-} 2>/dev/null; pkill -f "PrivaFen-.*\.exe" 2>/dev/null || true' EXIT
dotnet stubs/Relay/bin/Debug/net10.0/Relay.dll "$offer"
