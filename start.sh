#!/usr/bin/env bash
# Starts the program as its users run it, "CML18_LogExtraction.exe ARGS", from the current folder:
# under mono, with the native stand-in preloaded, under Xvfb when there is no display. It builds
# first if nothing is built.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
exe="$root/src/CML18_LogExtraction/bin/Release/net48/CML18_LogExtraction.exe"
lib="$root/stubs/native/libhost.so"
if [ ! -f "$exe" ] || [ ! -f "$lib" ]; then
    dotnet build "$root/CML18_LogExtraction.sln" -c Release >&2
    gcc -shared -fPIC -O2 -Wall -o "$lib" "$root/stubs/native/host.c" -ldl
fi
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
exec "${xvfb[@]}" env LD_PRELOAD="$lib" mono "$exe" "$@"
