#!/usr/bin/env bash
# Stops what scripts/start.sh started (PostgreSQL keeps running; pg_ctlcluster <version> main stop stops it).
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
[ -f "$run/nginx/nginx.pid" ] && kill "$(cat "$run/nginx/nginx.pid")" 2>/dev/null
pkill -f "fastcgi-mono-server4.*$root/web"
pkill -f "$run/card/VirtualCard.exe"
pkill -x pcscd
exit 0
