#!/usr/bin/env bash
# Starts the program against the BMS stand-in on a virtual serial line: ./start.sh [ADDRESS=VALUE ...]
# socat links two ptys in a new folder; the BMS stand-in, with the register values given (decimal),
# answers on one end and writes a received firmware image to image.bin there; the program opens the
# other end, from its output folder. Run ./test.sh once first: it installs and builds.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
if [ ! -f "$root/stubs/bin/ptyioctl.so" ] || [ ! -f "$root/src/bin/Debug/net48/WindowsFormsApp1.exe" ]; then
    echo "Run ./test.sh first: it installs and builds." >&2
    exit 1
fi
run=$(mktemp -d /tmp/bms.XXXXXX)
mono="env LD_PRELOAD=$root/stubs/bin/ptyioctl.so MONO_IOMAP=all mono"
socat pty,raw,echo=0,link="$run/A" pty,raw,echo=0,link="$run/B" &
pids=$!
trap 'kill $pids 2> /dev/null' EXIT
while [ ! -e "$run/A" ] || [ ! -e "$run/B" ]; do
    sleep 0.1
done
$mono "$root/stubs/BmsSim/bin/Debug/net48/BmsSim.exe" "$run/B" "$run/image.bin" "$@" &
pids="$pids $!"
xvfb=""
if [ -z "${DISPLAY:-}" ]; then
    xvfb="xvfb-run -a"
fi
cd "$root/src/bin/Debug/net48"
$xvfb $mono "$root/stubs/SerialEvents/bin/Debug/net48/SerialEvents.exe" "$run/A"
