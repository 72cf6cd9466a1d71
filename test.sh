#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Agenda.Tests.csproj -c Release -nologo -v q
export MONO_IOMAP=all
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
# A home of their own keeps the tests' data folder and Mono's file-dialog settings apart from the user's.
home=$(mktemp -d)
status=0
HOME="$home" xvfb-run -a mono "$runner" tests/bin/Release/net48/Agenda.Tests.dll -noshadow -parallel none | tee test-output.log || status=$?
rm -rf "$home"
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' test-output.log |
  while read -r total errors failed skipped; do
    echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
  done
rm -f test-output.log
exit $status
