#!/usr/bin/env bash
# Builds the web application, creates its database from the schema when missing, and serves it:
# fastcgi-mono-server4 on 127.0.0.1:$FASTCGI_PORT behind nginx on 127.0.0.1:$PORT.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
WEB=$(pwd)/web
RUN=$WEB/App_Data/run
dotnet build web/TrackIt.Application.Web.csproj -nologo -v q
mkdir -p "$RUN"
[ -f "$WEB/App_Data/trackit.db" ] || sqlite3 "$WEB/App_Data/trackit.db" < "$WEB/Data/schema.sql"
for pidfile in "$RUN"/*.pid; do [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true; done
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN;
  fastcgi_temp_path $RUN;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$PORT;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
    }
  }
}
CONF
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"
echo "TrackIt web application: http://127.0.0.1:$PORT/"
