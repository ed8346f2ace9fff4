#!/usr/bin/env bash
# The test command: starts PostgreSQL if it is not running, makes the login role and both
# databases afresh, starts the SQL Server stand-in, runs the tests under Mono and stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
export LANG=C.UTF-8
PORT=${SQLSERVER_PORT:-1433}

pg_lsclusters -h | while read -r version cluster _ status _; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
done
runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q <<'SQL'
DROP DATABASE IF EXISTS sejour WITH (FORCE);
DROP DATABASE IF EXISTS renlator WITH (FORCE);
DROP ROLE IF EXISTS renlator;
CREATE ROLE renlator LOGIN PASSWORD 'renlator';
CREATE DATABASE sejour OWNER renlator;
CREATE DATABASE renlator OWNER renlator;
SQL

dotnet build stubs/SqlServer -c Release -v q -nologo
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll "$PORT" &
STANDIN=$!
trap 'kill $STANDIN 2>/dev/null || true' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/"$PORT") 2>/dev/null && break; sleep 0.2; done

status=0
dotnet test tests/JallaVo.Tests.csproj "$@" || status=$?
kill "$STANDIN"
exit $status
