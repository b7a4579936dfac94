#!/usr/bin/env bash
# Starts the host stand-in with the plug-in: builds both, lays out the work folder where the
# plug-in's fixed install paths exist (links to the project's own files), and runs the host there
# under Mono (under Xvfb when there is no display). Usage: stubs/Host/start.sh [drawing.dxf]
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
args=()
for a in "$@"; do [ -e "$a" ] && a=$(realpath "$a"); args+=("$a"); done
dotnet build "$root/stubs/Host/AcuteHost.csproj" -c Release -o "$root/out" -nologo -v q >&2
mkdir -p "$root/run"
cd "$root/run"
ln -sfn "$root/ui/legacy" 'C:\Acute\CAD\ui\legacy'
ln -sfn "$root/out" 'C:\Acute\CAD\bin'
[ -e 'C:\Acute\CAD\ini\acute.ini' ] || ln -sfn "$root/ini/acute.ini" 'C:\Acute\CAD\ini\acute.ini'
export LANG=C.UTF-8
if [ -n "$DISPLAY" ]; then exec mono "$root/out/AcuteHost.exe" "${args[@]}"; fi
exec xvfb-run -a mono "$root/out/AcuteHost.exe" "${args[@]}"
