#!/usr/bin/env bash
# Builds UpDet and the stand-ins, then runs the stand-ins (SQL Server, claims system, Omnidocs), fastcgi-mono-server4
# and nginx, the service answering on http://localhost:8080, until Ctrl-C or SIGTERM stops all three.
# Usage: ./start.sh [data folder]   (default: stubs/sample)
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
data="$(realpath "${1:-$root/stubs/sample}")"
dotnet build "$root/src/UpDet.csproj" -v q -nologo
dotnet build "$root/stubs/standins/standins.csproj" -v q -nologo
run="$(mktemp -d)"
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait || true; rm -rf "$run"; }
trap stop EXIT
trap 'exit 0' INT TERM
dotnet "$root/stubs/standins/bin/Debug/net10.0/standins.dll" "$data" & pids+=($!)
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -p "$root" -c stubs/nginx.conf -g "daemon off; pid $run/nginx.pid;" & pids+=($!)
wait -n
