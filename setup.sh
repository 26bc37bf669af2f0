#!/usr/bin/env bash
# Installs what DBRepair needs from Debian's packages when it is missing, starts PostgreSQL, and
# the first time creates the tool's role and database and loads db/schema.sql. Safe to run again.
set -e
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth postgresql odbc-postgresql unixodbc"
if ! dpkg -s $packages > /dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
cluster=$(pg_lsclusters -h | head -n 1)
if ! echo "$cluster" | grep -q online; then
	pg_ctlcluster $(echo "$cluster" | cut -d ' ' -f 1,2) start
fi
sql() { runuser -u postgres -- psql -qtAc "$1"; }
if [ -z "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'cyvivia'")" ]; then
	sql "CREATE ROLE cyvivia LOGIN PASSWORD 'cyvivia'"
fi
if [ -z "$(sql "SELECT 1 FROM pg_database WHERE datname = 'cyvivia'")" ]; then
	sql "CREATE DATABASE cyvivia OWNER cyvivia"
	PGPASSWORD=cyvivia psql -q -h localhost -U cyvivia -d cyvivia -v ON_ERROR_STOP=1 -f db/schema.sql
fi
