#!/usr/bin/env bash
# Stand-in setup for Microsoft SQL Server (not the real server): installs and starts the local PostgreSQL that the
# TDS stand-in (stubs/SqlServer) hands the project's T-SQL to, and makes the role zalbetix/zalbetix. Idempotent; run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

if ! command -v pg_ctlcluster >/dev/null 2>&1 || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update
  apt-get install -y postgresql </dev/null
fi

ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main"' | grep -q .; then
  pg_createcluster "$ver" main </dev/null
fi
if ! pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" && $4 == "online"' | grep -q .; then
  pg_ctlcluster "$ver" main start || pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" && $4 == "online"' | grep -q .
fi

for _ in $(seq 1 60); do
  if runuser -u postgres -- psql -qtAc "SELECT 1" >/dev/null 2>&1; then break; fi
  sleep 1
done

if [ "$(runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname = 'zalbetix'")" != "1" ]; then
  runuser -u postgres -- psql -qc "CREATE ROLE zalbetix WITH SUPERUSER LOGIN PASSWORD 'zalbetix'"
fi

# databases left by earlier test runs (the tests make one per job, named zt_...)
runuser -u postgres -- psql -qtAc "SELECT format('DROP DATABASE %I;', datname) FROM pg_database WHERE datname LIKE 'zt\_%'" \
  | runuser -u postgres -- psql -q >/dev/null

PGPASSWORD=zalbetix psql -h 127.0.0.1 -U zalbetix -d postgres -qtAc "SELECT 1" >/dev/null
echo "postgres ready on 127.0.0.1:5432 (role zalbetix)"
