#!/usr/bin/env bash
# Builds the Integra agent and runs it on 127.0.0.1 with the servers it needs.
#   bash run.sh start   install what is missing, build, start everything, print the site's address
#   bash run.sh test    the same from a copy of the site (fresh databases), run the tests, stop
#   bash run.sh stop    stop what start started
# The ports are those of Web.Config: site 8090, SSO stand-in 8091, SQL Server stand-in 14330, MariaDB 33306.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
SITE_PORT=8090 FCGI_PORT=9090 SSO_PORT=8091 TDS_PORT=14330 MYSQL_PORT=33306

install() { # [test]: also what the tests need
  local missing=() sudo=""
  [ "$(id -u)" = 0 ] || sudo=sudo
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || missing+=(nginx-light)
  command -v mariadbd >/dev/null || missing+=(mariadb-server)
  command -v openssl >/dev/null || missing+=(openssl)
  command -v curl >/dev/null || missing+=(curl)
  [ "${1:-}" != test ] || command -v chromedriver >/dev/null || missing+=(chromium chromium-driver)
  if [ ${#missing[@]} -gt 0 ]; then
    $sudo apt-get update -q
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

build() {
  dotnet build "$ROOT/QuameNia.csproj" -nologo -v q
}

background() { # name command...: runs command in the background, logging into $STATE/name.log
  local name=$1; shift
  nohup "$@" >"$STATE/$name.log" 2>&1 &
  echo $! >>"$STATE/pids"
}

wait_for() { # description command...: retries command for a minute
  local desc=$1; shift
  for _ in $(seq 600); do "$@" >/dev/null 2>&1 && return 0; sleep 0.1; done
  echo "run.sh: $desc did not start; see $STATE/*.log" >&2
  return 1
}

port_free() {
  ! (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

start_servers() { # site folder
  local site=$1 key port
  mkdir -p "$STATE"
  for port in $SITE_PORT $FCGI_PORT $SSO_PORT $TDS_PORT $MYSQL_PORT; do
    port_free $port || { echo "run.sh: port $port is in use (bash run.sh stop, or stop what holds it)" >&2; exit 1; }
  done
  key=$(sed -n 's/.*key="token_key" value="\([^"]*\)".*/\1/p' "$site/Web.Config")

  # SQL Server stand-in, with the agent's schema
  python3 "$ROOT/stubs/tds.py" --data "$STATE/sqlserver" --apply Agent "$ROOT/sql/agent.sql"
  background sqlserver python3 "$ROOT/stubs/tds.py" --port $TDS_PORT --data "$STATE/sqlserver"

  # SSO stand-in
  background sso python3 "$ROOT/stubs/sso.py" --port $SSO_PORT --token-key "$key" \
    --scripts "${SSO_SCRIPTS:-$ROOT/tests/scripts}"

  # MariaDB for the MySQL connection
  if [ ! -d "$STATE/mysql/data" ]; then
    mkdir -p "$STATE/mysql"
    mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$STATE/mysql/data" \
      --auth-root-authentication-method=normal --skip-test-db >"$STATE/mysql/install.log" 2>&1
  fi
  background mysql mariadbd --no-defaults --user="$(id -un)" --datadir="$STATE/mysql/data" \
    --bind-address=127.0.0.1 --port=$MYSQL_PORT --socket="$STATE/mysql/mysqld.sock" \
    --pid-file="$STATE/mysql/mysqld.pid" --log-error="$STATE/mysql/mysqld.err" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci
  wait_for MariaDB mariadb-admin --no-defaults --protocol=tcp -h127.0.0.1 -P$MYSQL_PORT -uroot ping
  mariadb --no-defaults --protocol=tcp -h127.0.0.1 -P$MYSQL_PORT -uroot -e "
    CREATE DATABASE IF NOT EXISTS integra;
    CREATE USER IF NOT EXISTS 'integra'@'%' IDENTIFIED BY 'integra';
    GRANT ALL PRIVILEGES ON *.* TO 'integra'@'%' WITH GRANT OPTION;"

  # the site: Mono's FastCGI server behind nginx
  background fastcgi fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$FCGI_PORT
  mkdir -p "$STATE/nginx"
  cat >"$STATE/nginx/nginx.conf" <<EOF
daemon off;
pid $STATE/nginx/nginx.pid;
error_log $STATE/nginx/error.log;
events {}
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $STATE/nginx/body;
  fastcgi_temp_path $STATE/nginx/fastcgi;
  proxy_temp_path $STATE/nginx/proxy;
  uwsgi_temp_path $STATE/nginx/uwsgi;
  scgi_temp_path $STATE/nginx/scgi;
  server {
    listen 127.0.0.1:$SITE_PORT;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
  background nginx nginx -c "$STATE/nginx/nginx.conf"
  wait_for "the site" curl -sf "http://127.0.0.1:$SITE_PORT/Main/GetServerUrl"
  echo "QuameNia agent: http://127.0.0.1:$SITE_PORT/ (SSO stand-in http://127.0.0.1:$SSO_PORT/)"
}

stop_servers() {
  [ -f "$STATE/pids" ] || return 0
  while read -r pid; do kill "$pid" 2>/dev/null || true; done <"$STATE/pids"
  rm -f "$STATE/pids"
  for port in $SITE_PORT $SSO_PORT $TDS_PORT $MYSQL_PORT; do wait_for "stop" port_free $port || true; done
}

case "${1:-}" in
  start)
    STATE=$ROOT/.run/start
    stop_servers
    install
    build
    start_servers "$ROOT"
    ;;
  stop)
    STATE=$ROOT/.run/start
    stop_servers
    ;;
  test)
    STATE=$ROOT/.run/start
    stop_servers
    STATE=$ROOT/.run/test
    stop_servers
    rm -rf "$STATE"
    install test
    build
    mkdir -p "$STATE/site"
    cp -r "$ROOT/Web.Config" "$ROOT/Global.asax" "$ROOT/bin" "$ROOT/Views" "$STATE/site/"
    trap stop_servers EXIT
    start_servers "$STATE/site"
    STATE_DIR=$STATE SITE_DIR=$STATE/site python3 -m pytest -q "$ROOT/tests"
    ;;
  *)
    echo "usage: bash run.sh start|stop|test" >&2
    exit 2
    ;;
esac
