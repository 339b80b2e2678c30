#!/bin/bash
# The test command: installs what is missing, builds the pty preload and runs the xunit tests
# under Mono, with a virtual display for Windows Forms.
set -euo pipefail
cd "$(dirname "$0")/.."
PACKAGES="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth socat gcc"
if ! dpkg -s $PACKAGES > /dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $PACKAGES > /dev/null
fi
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/libptyioctl.so stubs/ptyioctl.c -ldl
xvfb-run -a -s "-screen 0 1280x1024x24" env LD_PRELOAD="$PWD/stubs/bin/libptyioctl.so" \
    dotnet test tests/FirmUpdate.Tests/FirmUpdate.Tests.csproj "$@"
