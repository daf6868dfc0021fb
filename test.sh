#!/usr/bin/env bash
# Builds everything (the solution in Release and the native stand-in) and runs all the tests: the
# xunit console runner under mono, with the stand-in preloaded, under Xvfb when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CML18_LogExtraction.sln -c Release
gcc -shared -fPIC -O2 -Wall -o stubs/native/libhost.so stubs/native/host.c -ldl
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
"${xvfb[@]}" env LD_PRELOAD="$PWD/stubs/native/libhost.so" \
    mono "$runner" tests/CML18_LogExtraction.Tests/bin/Release/net48/CML18_LogExtraction.Tests.dll -noshadow
