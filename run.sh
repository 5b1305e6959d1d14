#!/usr/bin/env bash
# ./run.sh setup   installs the Debian packages the program needs (root)
# ./run.sh test    builds and runs the tests against MariaDB (a fresh taipei_dome from the schema); more arguments go to dotnet test
# ./run.sh start   starts MariaDB, the stand-ins (stubs/) on 127.0.0.1:5100 and the program on 127.0.0.1:5000
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
DB_PORT=${DB_PORT:-3306}
DB_DIR=${DB_DIR:-/tmp/taipei_dome_db_$DB_PORT}
SOCK=$DB_DIR.sock
export TZ=Asia/Taipei
export DBConfig__MySqlDBConfig__Port=$DB_PORT

db() { mariadb --protocol=socket --socket="$SOCK" -uroot "$@"; }

start_db() {
  if ! mariadb-admin --protocol=socket --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$DB_DIR/mysql" ]; then
      mkdir -p "$DB_DIR"
      mariadb-install-db --user=root --datadir="$DB_DIR" --auth-root-authentication-method=socket >/dev/null
    fi
    mariadbd --user=root --datadir="$DB_DIR" --socket="$SOCK" --port="$DB_PORT" --bind-address=127.0.0.1 \
      --lower-case-table-names=1 --default-time-zone=+08:00 --skip-log-bin >"$DB_DIR.log" 2>&1 &
    for _ in $(seq 60); do mariadb-admin --protocol=socket --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
  fi
  for host in localhost %; do
    db -e "CREATE USER IF NOT EXISTS 'taipei_dome'@'$host' IDENTIFIED BY 'taipei_dome'; GRANT ALL ON taipei_dome.* TO 'taipei_dome'@'$host';"
  done
}

load_schema() {
  db -e "DROP DATABASE IF EXISTS taipei_dome"
  db < src/Database/schema.sql
}

# the PDF export opens C:/Windows/Fonts/kaiu.ttf, relative to the working directory on Linux
put_font() {
  mkdir -p "$1/C:/Windows/Fonts"
  cp /usr/share/fonts/truetype/arphic-bkai00mp/bkai00mp.ttf "$1/C:/Windows/Fonts/kaiu.ttf"
}

case "${1:-}" in
  setup)
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client libgdiplus fonts-arphic-bkai00mp >/dev/null
    ;;
  test)
    start_db
    load_schema
    dotnet build tests -v q --nologo
    put_font tests/bin/Debug/net10.0
    dotnet test tests --no-build --nologo "${@:2}"
    ;;
  start)
    start_db
    db -e "USE taipei_dome" 2>/dev/null || db < src/Database/schema.sql
    put_font src
    (cd stubs && dotnet run --urls http://127.0.0.1:5100) &
    cd src && dotnet run --urls http://127.0.0.1:5000
    ;;
  *)
    sed -n '2,4p' "$0"; exit 2
    ;;
esac
