#!/usr/bin/env bash
# Builds everything and runs the tests of both parts against the SQL Server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/start-sqlserver.sh
export MONO_IOMAP=all Temp=/tmp
dotnet test MilaVio.sln 2>&1 | tee /tmp/milavio-test.log
passed=$(grep -oE 'Passed: +[0-9]+' /tmp/milavio-test.log | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' /tmp/milavio-test.log | awk '{s+=$2} END {print s+0}')
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
