#!/usr/bin/env bash
# The program's commands:
#   bash run.sh test    install what is missing, build, start the services, run the tests, stop the services
#   bash run.sh start   install what is missing, build, start the services and keep them running
#   bash run.sh stop    stop the services that run.sh started
#   bash run.sh schedule YEAR   the scheduled run (upload, cancel, poll) of that year, on the running services
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
TOP=$PWD
RUN=$TOP/run
SQL_PORT=14330
CGSS_PORT=18090
WEB_PORT=8080
FASTCGI_PORT=9000
SITE=$TOP/CGSSDataTransfer.Web
PAGE=http://127.0.0.1:$WEB_PORT/FrmCGSSDataTransfer_CGSSDataTransfer/Default.aspx
PG="Host=/var/run/postgresql;Username=root;Database=cgss"

setup() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
  command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || missing+=(nginx-light)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
  fi
}

build() {
  dotnet build CGSSDataTransfer.sln -nologo -v q
}

wait_port() {
  for _ in $(seq 120); do
    (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.5
  done
  echo "nothing answers on port $1; see $RUN/*.log" >&2
  return 1
}

# background NAME COMMAND...: runs a service, its output in run/NAME.log, its pid in run/NAME.pid
background() {
  local name=$1; shift
  setsid "$@" >"$RUN/$name.log" 2>&1 &
  echo $! >"$RUN/$name.pid"
}

stop() {
  for pid in "$RUN"/*.pid; do
    [ -e "$pid" ] && { kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; }
  done
  return 0
}

services() {
  stop
  mkdir -p "$RUN"
  pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
  su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'root'\"" | grep -q 1 || su postgres -c "createuser -s root"
  background sqlserver dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll $SQL_PORT "$PG" \
    CGSSDataTransfer.DAT/sql/CGSSDataTransfer.sql stubs/SampleData.sql
  background cgss dotnet stubs/CGSSService/bin/Debug/net10.0/CGSSService.dll $CGSS_PORT cgss-demo demo-pass
  background fastcgi fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI_PORT
  mkdir -p "$RUN/nginx"
  cat >"$RUN/nginx/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx/nginx.master;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $SITE;
    location / {
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
  background nginx nginx -c "$RUN/nginx/nginx.conf" -p "$RUN/nginx"
  for port in $SQL_PORT $CGSS_PORT $FASTCGI_PORT $WEB_PORT; do wait_port $port; done
}

case "${1:-}" in
  test)
    setup; build; services
    trap stop EXIT
    dotnet test CGSSDataTransfer.sln --no-build -nologo ;;
  start)
    setup; build; services
    echo "SQL Server stand-in on 127.0.0.1:$SQL_PORT, CGSS service stand-in on 127.0.0.1:$CGSS_PORT (logs in run/)"
    echo "The page: $PAGE"
    echo "stop with: bash run.sh stop" ;;
  schedule)
    mono CGSSDataTransfer.Schedule/bin/Debug/net48/CGSSDataTransferSchedule.exe "${2:?usage: bash run.sh schedule YEAR}" ;;
  stop)
    stop ;;
  *)
    echo "usage: bash run.sh test|start|schedule YEAR|stop" >&2; exit 2 ;;
esac
