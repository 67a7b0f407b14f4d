#!/usr/bin/env bash
# Builds TalkBible and its tests, then runs them under Mono on a virtual display, in a HOME of
# their own. The update tests need the stand-in website (stubs/start.sh) running.
set -euo pipefail
cd "$(dirname "$0")/TalkBible.Tests"
dotnet build -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net462/xunit.console.exe"
export HOME="$(mktemp -d)" MONO_IOMAP=all
cd bin/Debug/net48
xvfb-run -a mono "$runner" TalkBible.Tests.dll -parallel none -noshadow "$@"
