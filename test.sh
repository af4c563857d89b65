#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono and Xvfb; exits non-zero when any test fails.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MIVENIX.sln -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
trap 'rm -f "$log"' EXIT
set +e
xvfb-run -a mono "$runner" tests/MIVENIX.Tests/bin/Debug/net48/MIVENIX.Tests.dll -parallel none -noshadow | tee "$log"
rc=${PIPESTATUS[0]}
set -e
line=$(grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$log" | tail -1 || true)
if [ -n "$line" ]; then
  read -r total errors failed skipped <<<"$(echo "$line" | grep -oE "[0-9]+" | tr '\n' ' ')"
  echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit $rc
