#!/bin/bash
# Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
# this machine). Starts PostgreSQL 15 (data in /tmp/milavio-pg, 127.0.0.1:5433, trust auth), builds
# and starts the TDS stand-in (stubs/SqlServer) on 127.0.0.1:1433 when nothing listens there yet,
# then creates MZN_2026 / MZN_HS / MZN_SG from MilaVio/sql when they are missing.
# Idempotent; callable from any directory. A running stand-in is kept: to run a changed build,
# stop it first (kill "$(cat /tmp/milavio-sqlserver.pid)").
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROOT="$(cd "$HERE/.." && pwd)"
PGBIN=/usr/lib/postgresql/15/bin
PGDIR=/tmp/milavio-pg
PGPORT=5433
PORT=1433
LOG=/tmp/milavio-sqlserver.log
DLL="$HERE/SqlServer/bin/Release/net10.0/SqlServer.dll"
export PGOPTIONS="-c client_min_messages=warning"

as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
psql_q() { "$PGBIN/psql" -h 127.0.0.1 -p $PGPORT -U postgres -v ON_ERROR_STOP=1 -tAq "$@"; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# 1. PostgreSQL
mkdir -p "$PGDIR"
if [ "$(id -u)" = 0 ]; then chown postgres:postgres "$PGDIR"; fi
if [ ! -s "$PGDIR/data/PG_VERSION" ]; then
  as_pg "$PGBIN/initdb" -D "$PGDIR/data" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_pg "$PGBIN/pg_ctl" -D "$PGDIR/data" status >/dev/null 2>&1; then
  as_pg "$PGBIN/pg_ctl" -D "$PGDIR/data" -l "$PGDIR/postgres.log" -w -t 60 start \
    -o "-p $PGPORT -k $PGDIR -c listen_addresses=127.0.0.1 -c fsync=off -c synchronous_commit=off -c max_connections=200" >/dev/null
fi
for _ in $(seq 60); do psql_q -d postgres -c 'select 1' >/dev/null 2>&1 && break; sleep 0.5; done
if [ -z "$(psql_q -d postgres -c "select 1 from pg_database where datname='milavio'")" ]; then
  psql_q -d postgres -c 'create database milavio' >/dev/null
fi
psql_q -d milavio -c 'create extension if not exists citext' >/dev/null

# 2. The stand-in: build and start it in the background unless something listens on the port
if ! port_open $PORT; then
  (cd "$HERE/SqlServer" && dotnet build -c Release -nologo -v q >/dev/null) || { echo "build of stubs/SqlServer failed" >&2; exit 1; }
  nohup dotnet "$DLL" $PORT </dev/null >>"$LOG" 2>&1 &
  echo $! >/tmp/milavio-sqlserver.pid
  for _ in $(seq 120); do port_open $PORT && break; sleep 0.5; done
  port_open $PORT || { echo "the stand-in did not start, see $LOG" >&2; exit 1; }
fi
[ -f "$DLL" ] || (cd "$HERE/SqlServer" && dotnet build -c Release -nologo -v q >/dev/null)

# 3. The project's databases, each from its script; skipped when present or when the script is not there
make_db() {
  local db=$1 file="$ROOT/MilaVio/sql/$2"
  [ -f "$file" ] || return 0
  [ -n "$(psql_q -d milavio -c "select 1 from public.sysdatabases where name='$db'")" ] && return 0
  dotnet "$DLL" --script "$db" "$file"
}
make_db MZN_2026 yearly.sql
make_db MZN_HS history.sql
make_db MZN_SG signature.sql
echo "SQL Server stand-in listening on 127.0.0.1:$PORT (log $LOG)"
