#!/bin/bash
# SendO を動かす環境を用意して、引数のコマンドを実行する。
#   PostgreSQL を起動し、SendO.ini の DB が名指すロールとデータベースを作って db/schema.sql を読み込む。
#   stubs/run/ に localhost の自己署名証明書、libkernel32.so (stubs/kernel32.c) を作り、
#   SMTP スタブ (stubs/smtpd.py) が動いていなければ起動する。
#   SSL_CERT_FILE と LD_LIBRARY_PATH を付けて "$@" を実行する。
# 例: bash stubs/setup.sh dotnet test tests/SendO.Tests
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/stubs/run
ini=$root/src/sendo/SendO.ini
mkdir -p "$run/mail"

# PostgreSQL
conn=$(sed -n 's/^DB=//p' "$ini")
get() { tr ';' '\n' <<<"$conn" | sed -n "s/^$1=//p"; }
user=$(get Username); pass=$(get Password); db=$(get Database)
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
as_pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt -c "$1"; }
[ -n "$(as_pg "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ] || as_pg "CREATE ROLE $user LOGIN PASSWORD '$pass'"
[ -n "$(as_pg "SELECT 1 FROM pg_database WHERE datname = '$db'")" ] || as_pg "CREATE DATABASE $db OWNER $user"
PGPASSWORD=$pass PGOPTIONS='-c client_min_messages=warning' \
    psql -h localhost -U "$user" -d "$db" -v ON_ERROR_STOP=1 -q -f "$root/db/schema.sql"

# 証明書、kernel32 スタブ
[ -f "$run/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
gcc -shared -fPIC -o "$run/libkernel32.so" "$root/stubs/kernel32.c"

# SMTP スタブ
port=$(sed -n 's/^MailServerPort=//p' "$ini")
up() { (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null; }
if ! up; then
    nohup /usr/bin/python3 "$root/stubs/smtpd.py" >"$run/smtpd.log" 2>&1 &
    for _ in $(seq 50); do up && break; sleep 0.2; done
    up || { cat "$run/smtpd.log"; exit 1; }
fi

export SSL_CERT_FILE=$run/cert.pem LD_LIBRARY_PATH=$run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
exec "$@"
