#!/usr/bin/env bash
# Stand-in for the data center's database server: PostgreSQL (KingbaseES is the
# PostgreSQL-based database the code supports) on 127.0.0.1:55432, database "fileserver",
# made anew with the project's schema (src/Schema.sql) and the stand-in's SQL (stubs/stub.sql).
# Run as root or as postgres; it can run again, and each run starts from empty tables.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PORT=55432
BIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
as_postgres() { if [ "$(id -un)" = postgres ]; then "$@"; else runuser -u postgres -- "$@"; fi; }
# The scratch folder lives in the checkout, unless the postgres user can't reach the checkout.
DATA="$ROOT/.pgdata"
as_postgres test -x "$ROOT" || DATA="/tmp/backend-pgdata-$(echo "$ROOT" | md5sum | cut -c1-8)"
mkdir -p "$DATA"
[ "$(id -un)" = postgres ] || chown postgres:postgres "$DATA"
chmod 700 "$DATA"
[ -f "$DATA/PG_VERSION" ] || as_postgres "$BIN/initdb" -D "$DATA" -A trust -U postgres -E UTF8 >/dev/null
if ! as_postgres "$BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
  as_postgres "$BIN/pg_ctl" -D "$DATA" -l "$DATA/server.log" -w \
    -o "-p $PORT -c listen_addresses=127.0.0.1 -c unix_socket_directories=/tmp -c datestyle=ISO,MDY" start >/dev/null
fi
PSQL=(psql -q -X -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PORT" -U postgres)
"${PSQL[@]}" -d postgres -c "DROP DATABASE IF EXISTS fileserver WITH (FORCE)" -c "CREATE DATABASE fileserver"
"${PSQL[@]}" -d fileserver -f "$ROOT/src/Schema.sql" -f "$ROOT/stubs/stub.sql"
echo "data center database ready on 127.0.0.1:$PORT"
