#!/usr/bin/env bash
# Builds every project and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build VideoPlayer.slnx -nologo -v q
cd tests/bin/Tests
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll -parallel none | tee xunit.log
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' xunit.log |
    { read -r total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
