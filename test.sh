#!/usr/bin/env bash
# Restores and builds every part, example and stand-in, then runs all tests under Mono (WinForms ones under Xvfb).
set -eu -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build VELBELIO.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
cd tests/bin/Debug/net48
set +e
xvfb-run -a mono "$runner" VELBELIO.Tests.dll -parallel none 2>&1 | tee /tmp/velbelio-tests.log
rc=${PIPESTATUS[0]}
set -e
line=$(grep -E 'Total: [0-9]+' /tmp/velbelio-tests.log | tail -1 || true)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
[ -n "$line" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
exit "$rc"
