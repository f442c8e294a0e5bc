#!/usr/bin/env bash
# Builds every project and runs every test: the client library's tests on net10, the plug-in's tests under Mono and Xvfb.
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build PassMan.slnx -v q -nologo || exit 1
status=0
dotnet test tests/PassManClient.Tests --no-build -nologo || status=1
if [ -f tests/PluginTests/bin/PluginTests.exe ]; then
  xvfb-run -a -s "-screen 0 1280x1024x24" mono --debug tests/PluginTests/bin/PluginTests.exe || status=1
fi
exit $status
