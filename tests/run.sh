#!/usr/bin/env bash
# Installs what is missing (Debian), builds, and runs the tests under Xvfb; ends with "N passed, N failed".
set -eu
cd "$(dirname "$0")/.."
missing=""
for package in mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth xdotool; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing > /dev/null
fi
dotnet build tests/Prirerix.Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Debug/net48/Prirerix.Tests.dll -noshadow -parallel none 2>&1 | tee "$log" || true
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -1)
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
read -r total errors failed skipped <<< "$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
