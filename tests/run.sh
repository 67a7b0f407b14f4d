#!/usr/bin/env bash
# Builds TalkBible and its tests, then runs them under Mono on a virtual display with a window
# manager, in a HOME of their own. The update tests need the stand-in website: it is started here
# (stubs/start.sh, as root) unless one already answers, and only the one started here is stopped.
set -euo pipefail
cd "$(dirname "$0")/TalkBible.Tests"
manifest=https://nordatia.example/downloads/talkbible-update.json
if ! curl -sf -o /dev/null "$manifest"; then
  bash ../../stubs/start.sh > "$(mktemp)" 2>&1 &
  trap "kill $! 2>/dev/null || true" EXIT
  for _ in $(seq 120); do
    curl -sf -o /dev/null "$manifest" && break
    sleep 1
  done
fi
dotnet build -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net462/xunit.console.exe"
export HOME="$(mktemp -d)"
cd bin/Debug/net48
status=0
xvfb-run -a sh -c 'openbox >/dev/null 2>&1 & exec mono "$0" TalkBible.Tests.dll -parallel none -noshadow' "$runner" \
  | tee "$HOME/run.log" || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$HOME/run.log" |
  while read -r total errors failed skipped; do echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; done
exit $status
