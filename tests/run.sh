#!/bin/bash
# Builds the app, its stand-ins and the tests, then runs the tests under Xvfb with Mono.
# Extra arguments go to xunit.console (e.g. -class Valroria.Tests.ThemeTests).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Valroria.Tests/Valroria.Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)" PATH="$PWD/stubs/bin:$PATH"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/Valroria.Tests/bin/Valroria.Tests.dll -parallel none -noshadow "$@"
