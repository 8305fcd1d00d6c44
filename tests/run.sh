#!/usr/bin/env bash
# Builds DbPatrol and its tests, starts what they need (as root: MariaDB and PostgreSQL with the login
# patrol/patrol, stubs/TdsServer on 1433 and 1521) and runs them under Xvfb.
set -e
cd "$(dirname "$0")/.."
service mariadb start
service postgresql start
mysql -e "CREATE USER IF NOT EXISTS patrol@'%' IDENTIFIED BY 'patrol'; GRANT SELECT, PROCESS ON *.* TO patrol@'%'"
runuser -u postgres -- psql -qc "CREATE ROLE patrol LOGIN PASSWORD 'patrol'" 2>/dev/null || true
dotnet build stubs/TdsServer
mono stubs/TdsServer/bin/Debug/net48/TdsServer.exe &
trap "kill $!" EXIT
xvfb-run -a dotnet test tests
