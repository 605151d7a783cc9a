#!/usr/bin/env bash
# Stops the site stand-in (the one on PRISAVEL_PORT, 8080 by default)'s nginx, FastCGI server and weather stand-in.
here="$(cd "$(dirname "$0")" && pwd)"
run="$here/run/${PRISAVEL_PORT:-8080}"
[ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -s stop 2>/dev/null
for name in fastcgi weather; do
  if [ -f "$run/$name.pid" ]; then
    kill "$(cat "$run/$name.pid")" 2>/dev/null
    rm -f "$run/$name.pid"
  fi
done
rm -f "$run/nginx.pid"
echo "site stopped"
