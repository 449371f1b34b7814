#!/usr/bin/env bash
# Starts the update server stand-in (nginx on 127.0.0.1:8089) with a sample update list and payload,
# and lays out a copy of UpFile in APPDIR to update: big.bin out of date, current.txt already current.
# Usage: stubs/UpdateServer/start.sh [RUNDIR] [APPDIR]   (run ./test.sh or dotnet build first)
set -eu
here=$(cd "$(dirname "$0")" && pwd); root=$(cd "$here/../.." && pwd)
run=${1:-/tmp/velbelio-update}; app=${2:-/tmp/velbelio-app}
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
rm -rf "$run" "$app"; mkdir -p "$run/www/files" "$run/tmp"
yes "VELBELIO update payload" | head -c 600000 > "$run/www/files/big.bin"
cp "$root/stubs/MainProgram/bin/Debug/net48/VELBELIO.exe" "$run/www/files/"
echo "already current" > "$run/www/files/current.txt"
sed_args=()
for f in big.bin VELBELIO.exe current.txt; do
  sed_args+=(-e "s/@$f@/$(md5sum "$run/www/files/$f" | cut -c1-32)/")
done
sed "${sed_args[@]}" "$here/UpdateJH.template.xml" > "$run/www/UpdateJH.txt"
nginx -p "$run" -c "$here/nginx.conf"
cp -r "$root/UpFile/bin/Debug/net48" "$app"
cp "$run/www/files/current.txt" "$app/"
echo "old payload" > "$app/big.bin"
# Mono's registry lacks the Uninstall key that Windows always has; UpFile stores its version under it.
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");' >/dev/null
echo "update server on 127.0.0.1:8089 (list: $run/www/UpdateJH.txt); UpFile copy in $app"
