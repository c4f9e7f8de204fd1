#!/usr/bin/env bash
# Starts the SQL Server stand-in: PostgreSQL with the pharmacy database (schema.sql) and its login (ljekarna/ljekarna).
# Connection string for the code: Data Source=127.0.0.1;Initial Catalog=ljekarna;User Id=ljekarna;Password=ljekarna
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
command -v pg_ctlcluster >/dev/null || DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
version=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
for i in $(seq 30); do su postgres -c "pg_isready -q" && break; sleep 1; done
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname = 'ljekarna'\"" | grep -q 1 ||
	su postgres -c "psql -qc \"CREATE ROLE ljekarna LOGIN PASSWORD 'ljekarna'\""
# a new database gets the schema; an existing one keeps its data (dropdb ljekarna to start anew)
if ! su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname = 'ljekarna'\"" | grep -q 1; then
	su postgres -c "createdb -O ljekarna ljekarna"
	PGPASSWORD=ljekarna PGOPTIONS='-c client_min_messages=warning' psql -q -h 127.0.0.1 -U ljekarna -d ljekarna -v ON_ERROR_STOP=1 -f "$here/schema.sql"
fi
