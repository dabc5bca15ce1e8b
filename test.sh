#!/usr/bin/env bash
# Builds the solution and runs its tests against the local PostgreSQL server: installs PostgreSQL
# where it is missing, starts the cluster, sets the password the tests use and creates the test
# database. GTFS_CONNECTION_STRING overrides the connection string.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -d /etc/postgresql ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /etc/postgresql | sort -n | tail -n 1)
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'gtfs_test'\"" | grep -q 1 \
    || su postgres -c "createdb gtfs_test"
export GTFS_CONNECTION_STRING="${GTFS_CONNECTION_STRING:-Host=localhost;Port=5432;Database=gtfs_test;Username=postgres;Password=postgres}"
dotnet test Back-end.sln
