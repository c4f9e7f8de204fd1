#!/usr/bin/env bash
# Stops what scripts/start.sh started (PostgreSQL keeps running; pg_ctlcluster <version> main stop stops it).
pkill -f "nginx -c .*/run/nginx/nginx.conf"
pkill -f "fastcgi-mono-server4.* /applications="
pkill -f "card/VirtualCard.exe"
pkill -x pcscd
exit 0
