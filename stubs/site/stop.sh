#!/usr/bin/env bash
# Stops the site stand-in (the one on PRISAVEL_PORT, 8080 by default): its nginx, FastCGI server and weather stand-in.
here="$(cd "$(dirname "$0")" && pwd)"
run="$here/run/${PRISAVEL_PORT:-8080}"
pids=""
[ -f "$run/nginx.pid" ] && pids="$(cat "$run/nginx.pid")"
for name in fastcgi weather; do
  [ -f "$run/$name.pid" ] && pids="$pids $(cat "$run/$name.pid")"
done
for pid in $pids; do
  kill "$pid" 2>/dev/null
done
# wait until they are gone, so that their ports are free again
for i in $(seq 1 50); do
  alive=""
  for pid in $pids; do
    kill -0 "$pid" 2>/dev/null && alive=1
  done
  [ -z "$alive" ] && break
  sleep 0.2
done
rm -f "$run/nginx.pid" "$run/fastcgi.pid" "$run/weather.pid"
echo "site stopped"
