#!/usr/bin/env bash
# Stand-in for SharePoint's web front end: builds and lays out the site in www/, then starts Mono's FastCGI
# server and nginx on 127.0.0.1. Settings (environment): PRISAVEL_PORT (8080), PRISAVEL_FASTCGI_PORT (9080),
# PRISAVEL_SITE_DATA (stubs/site.xml, made from stubs/sample-site.xml when missing), PRISAVEL_MAIL_DIR (stubs/mail),
# PRISAVEL_CURRENT_USER (the site data's), PRISAVEL_WEATHER_PORT (8081), PRISAVEL_ANALYTICS_DB.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
stubs="$(dirname "$here")"
port="${PRISAVEL_PORT:-8080}"
fastcgi_port="${PRISAVEL_FASTCGI_PORT:-9080}"
weather_port="${PRISAVEL_WEATHER_PORT:-8081}"
data="${PRISAVEL_SITE_DATA:-$stubs/site.xml}"
mail="${PRISAVEL_MAIL_DIR:-$stubs/mail}"
analytics="${PRISAVEL_ANALYTICS_DB:-Server=127.0.0.1,1433;Database=SharedServices_DB;User ID=sa;Connect Timeout=3}"
run="$here/run/$port"

if [ -z "${PRISAVEL_NO_BUILD:-}" ]; then
  dotnet build "$here/Site.csproj" -nologo -v quiet
  dotnet build "$stubs/weather/weather.csproj" -nologo -v quiet
fi
[ -f "$data" ] || cp "$stubs/sample-site.xml" "$data"
PRISAVEL_PORT="$port" "$here/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$run" "$mail"

# the site's folder holds one web.config: a second site (another port) is laid out beside it
www="$here/www"
if [ "$port" != "8080" ]; then
  www="$here/www-$port"
  rm -rf "$www" && cp -r "$here/www" "$www"
fi
sed -e "s|@SITE_DATA@|$data|" -e "s|@MAIL_DIR@|$mail|" -e "s|@CURRENT_USER@|${PRISAVEL_CURRENT_USER:-}|" \
    -e "s|@WEATHER_PROXY@|http://127.0.0.1:$weather_port|" -e "s|@ANALYTICS_DB@|$analytics|" \
    "$here/root/web.config" > "$www/web.config"

user_line=""
[ "$(id -u)" = 0 ] && user_line="user root;"
cat > "$run/nginx.conf" <<CONF
$user_line
daemon on;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
worker_processes 1;
events { worker_connections 64; }
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$port;
    root $www;
    location / {
      fastcgi_pass 127.0.0.1:$fastcgi_port;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF

nohup mono "$stubs/weather/bin/Debug/net48/weather.exe" "$weather_port" "$stubs/weather/weather.xml" > "$run/weather.log" 2>&1 &
echo $! > "$run/weather.pid"
nohup fastcgi-mono-server4 --applications=/:"$www" --socket=tcp:127.0.0.1:"$fastcgi_port" \
  --logfile="$run/fastcgi.log" --loglevels=Standard > "$run/fastcgi.out" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"

# the first request compiles the pages
for i in $(seq 1 120); do
  if curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/" | grep -q 200; then
    echo "site started at http://127.0.0.1:$port/"
    exit 0
  fi
  sleep 1
done
echo "the site did not start; see $run" >&2
exit 1
