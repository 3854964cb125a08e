#!/usr/bin/env bash
# Starts the site: builds src/ into web/bin, writes the nginx config for this checkout into .run/, starts
# mono-fastcgi-server4 on web/ and nginx (FastCGI) in front of it on 127.0.0.1, then prints the URL.
# Usage: ./start.sh [port]   (default 8080)     ./start.sh stop
# PLF_NO_BUILD=1 skips the build (the tests set it after their own build).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$ROOT/.run"

stop() {
    [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
    [ -f "$RUN/mono.pid" ] && kill "$(cat "$RUN/mono.pid")" 2>/dev/null || true
    rm -f "$RUN/nginx.pid" "$RUN/mono.pid" "$RUN/fcgi.sock"
}
if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
PORT="${1:-8080}"
stop
mkdir -p "$RUN/eventlog" "$RUN/nginx"
[ "${PLF_NO_BUILD:-0}" = "1" ] || dotnet build "$ROOT/src" -nologo -v q -clp:ErrorsOnly

cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
user $(id -un) $(id -gn);
events { worker_connections 64; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    scgi_temp_path $RUN/nginx/scgi;
    uwsgi_temp_path $RUN/nginx/uwsgi;
    client_max_body_size 8m;
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$RUN/fcgi.sock;
        }
    }
}
CONF

MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$RUN/eventlog" nohup fastcgi-mono-server4 \
    --applications="/:$ROOT/web" --socket="unix:$RUN/fcgi.sock" > "$RUN/mono.log" 2>&1 &
echo $! > "$RUN/mono.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN" 2>/dev/null

URL="http://127.0.0.1:$PORT/RVW_Web_Client.ashx"
for _ in $(seq 1 120); do
    if curl -s -o /dev/null -w '%{http_code}' "$URL" | grep -q 200; then echo "$URL"; exit 0; fi
    sleep 0.5
done
echo "the site did not answer at $URL (see $RUN/mono.log, $RUN/nginx-error.log)" >&2
exit 1
