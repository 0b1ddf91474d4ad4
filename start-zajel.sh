#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/) and then Zajel on the given port (8080 when none).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/start-sqlserver.sh
dotnet build Zajel/Zajel.csproj -nologo -v q
export MONO_IOMAP=all Temp=/tmp
exec mono Zajel/bin/Debug/net48/Zajel.exe port="${1:-8080}" db=MZN_# server="${ZAJEL_SQL_SERVER:-127.0.0.1}"
