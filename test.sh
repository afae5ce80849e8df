#!/usr/bin/env bash
# Installs what is missing (Debian's packages), builds everything and runs the tests under Mono
# and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-runtime libmono-system-windows-forms4.0-cil mono-devel xvfb xauth socat gcc libc6-dev"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
dotnet build WindowsFormsApp1.sln
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptyioctl.so stubs/ptyioctl.c -ldl
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
cd tests/bin/Debug/net48
LD_PRELOAD="$OLDPWD/stubs/bin/ptyioctl.so" MONO_IOMAP=all xvfb-run -a mono "$runner" WindowsFormsApp1.Tests.dll -noshadow
