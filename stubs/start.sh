#!/usr/bin/env bash
# Starts the updater on this machine with the stand-ins from stubs/: builds it, puts this machine's
# settings (stubs/TeldaTia.exe.config) and the Sign Service stand-in (VELTARASignService.exe, version
# 1.0.0.0) beside it, starts the stand-in update server, and runs the updater under Mono with the
# arguments given (e.g. /silent). Needs an X display (Xvfb on a headless machine).
# UPDATE_HOST names the stand-in server otherwise than localhost, which .NET never sends through a
# proxy: e.g. UPDATE_HOST=$(hostname) where that name resolves to this machine.
set -euo pipefail
cd "$(dirname "$0")/.."
out=stubs/run
dotnet build src -o "$out" -nologo -v:q
cp stubs/TeldaTia.exe.config "$out/"
if [ -n "${UPDATE_HOST:-}" ]; then
  sed -i "s#https://localhost:8443/#https://$UPDATE_HOST:8443/#" "$out/TeldaTia.exe.config"
fi
dotnet build stubs/VELTARASignService -o "$out" -nologo -v:q
python3 stubs/update-server/serve.py &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 150); do
  (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null && break
  sleep 0.2
done
mono "$out/TeldaTia.exe" "$@"
