#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono; ends with "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
[ -d stubs/browser-extension/node_modules ] || (cd stubs/browser-extension && npm ci --no-audit --no-fund)
dotnet build UIRobot.slnx -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48"
out=tests/UIRobot.Tests/bin/Debug/net48
rc=0
rm -f "$out/results.xml"
timeout 1800 xvfb-run -a mono "$runner/xunit.console.exe" "$out/UIRobot.Tests.dll" -noshadow -xml "$out/results.xml" "$@" || rc=$?
[ -f "$out/results.xml" ] || { echo "the runner wrote no results"; exit 1; }
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
skipped=$(grep -o 'skipped="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
echo "$((total - failed - skipped)) passed, $failed failed"
exit $rc
