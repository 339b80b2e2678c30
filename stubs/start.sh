#!/bin/bash
# Start command: builds what is missing, links one pseudo-terminal pair per port (/dev/ttyUSB<n>
# for the program, a module stand-in on the other end), starts Xvfb when there is no display and
# runs the program under Mono. Closing the program stops everything this script started.
# Usage: bash stubs/start.sh [port count, default 2]
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
PORTS=${1:-2}
RUN=/tmp/firmupdate-stubs
mkdir -p "$RUN"
PIDS=()
cleanup() { kill "${PIDS[@]}" 2>/dev/null || true; }
trap cleanup EXIT

[ -f src/bin/Debug/net48/FirmUpdate.exe ] || dotnet build src/FirmUpdate.csproj
[ -f stubs/ModuleStub/bin/Debug/net48/ModuleStub.exe ] || dotnet build stubs/ModuleStub/ModuleStub.csproj
[ -f stubs/bin/libptyioctl.so ] || { mkdir -p stubs/bin; gcc -shared -fPIC -O2 -o stubs/bin/libptyioctl.so stubs/ptyioctl.c -ldl; }

for ((i = 0; i < PORTS; i++)); do
    socat pty,raw,echo=0,link=/dev/ttyUSB$i pty,raw,echo=0,link=$RUN/module$i &
    PIDS+=($!)
done
for ((i = 0; i < PORTS; i++)); do
    while [ ! -e $RUN/module$i ] || [ ! -e /dev/ttyUSB$i ]; do sleep 0.1; done
    mono stubs/ModuleStub/bin/Debug/net48/ModuleStub.exe $RUN/module$i stubs/aps.txt > $RUN/module$i.log 2>&1 &
    PIDS+=($!)
done

if [ -z "$DISPLAY" ]; then
    N=99
    while [ -e /tmp/.X$N-lock ]; do N=$((N + 1)); done
    Xvfb :$N -screen 0 1280x1024x24 > /dev/null 2>&1 &
    PIDS+=($!)
    export DISPLAY=:$N
    echo "Xvfb on display :$N"
    sleep 1
fi

cd src/bin/Debug/net48
LD_PRELOAD=$ROOT/stubs/bin/libptyioctl.so mono FirmUpdate.exe
