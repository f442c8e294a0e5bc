#!/usr/bin/env bash
# Builds every project and runs every test: the client library's tests on net10, the plug-in's tests under Mono and Xvfb.
set -u -o pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build PassMan.slnx -v q -nologo -clp:ErrorsOnly || exit 1
log=$(mktemp)
status=0
dotnet test tests/PassManClient.Tests --no-build -nologo | tee "$log" || status=1
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono --debug tests/PluginTests/bin/PluginTests.exe | tee -a "$log" || status=1
passed=$(grep -oE "(Passed: +[0-9]+|^[0-9]+ passed)" "$log" | grep -oE "[0-9]+" | awk '{s += $1} END {print s + 0}')
failed=$(grep -oE "(Failed: +[0-9]+|, [0-9]+ failed)" "$log" | grep -oE "[0-9]+" | awk '{s += $1} END {print s + 0}')
rm -f "$log"
echo "$passed passed, $failed failed"
exit $status
