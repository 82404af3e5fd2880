#!/usr/bin/env bash
# Builds the add-in, the stand-ins and the tests, then runs the tests under Mono (with a display).
set -euo pipefail
cd "$(dirname "$0")"
# Typed commands and the pipe carry UTF-8 text (accented names and addresses) whatever the machine's locale.
export LC_ALL=C.UTF-8
dotnet build tests/Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll
