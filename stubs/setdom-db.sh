#!/usr/bin/env bash
# Stand-in database for the Oracle schema SETDOM (run as root, any number of times): starts this
# machine's PostgreSQL cluster when it is down, creates the login role and database that the tests use
# (setdom, password setdom) when they are missing, and loads stubs/setdom.sql afresh.
set -euo pipefail
cd "$(dirname "$0")"
read -r verze cluster port stav _ < <(pg_lsclusters -h | head -n 1)
[ "$stav" = online ] || pg_ctlcluster "$verze" "$cluster" start
pg() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qAt "$@"; }
[ -n "$(pg -c "SELECT 1 FROM pg_roles WHERE rolname = 'setdom'")" ] || pg -c "CREATE ROLE setdom LOGIN PASSWORD 'setdom'"
[ -n "$(pg -c "SELECT 1 FROM pg_database WHERE datname = 'setdom'")" ] || pg -c "CREATE DATABASE setdom OWNER setdom"
pg -d setdom -c "SET ROLE setdom" -f - < setdom.sql
