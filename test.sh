#!/usr/bin/env bash
# Restores and builds every part, example and stand-in, then runs all tests under Mono (WinForms ones under Xvfb).
set -eu -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build VELBELIO.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
log=$(mktemp)
cd tests/bin/Debug/net48
# Mono may hang at exit while the transport's heartbeat threads sleep, so the run ends with its summary.
xvfb-run -a mono "$runner" VELBELIO.Tests.dll -parallel none -noappdomain > "$log" 2>&1 &
pid=$!
for _ in $(seq 900); do
  grep -q 'Total: [0-9]' "$log" && break
  kill -0 "$pid" 2>/dev/null || break
  sleep 1
done
sleep 2; pkill -P "$pid" 2>/dev/null || true; kill "$pid" 2>/dev/null || true
cat "$log"
line=$(grep -E 'Total: [0-9]+' "$log" | tail -1 || true)
[ -n "$line" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ $((errors + failed)) -eq 0 ]
