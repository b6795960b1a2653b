#!/usr/bin/env bash
# Starts PostgreSQL and creates the message log's user, database and table (src/msg_log.sql) that
# src/JalraRix.xml names, on loopback. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
ver=$(ls /etc/postgresql | sort -n | tail -1)
# A machine copied while PostgreSQL ran keeps its pid and lock files, whose numbers may belong to other processes.
if ! pg_isready -q -h 127.0.0.1; then
    pgrep -x postgres >/dev/null || rm -f "/var/lib/postgresql/$ver/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.*.lock
    pg_ctlcluster "$ver" main start
fi
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname='post'")" = 1 ] || sql "CREATE ROLE post LOGIN PASSWORD 'post'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname='post'")" = 1 ] || sql "CREATE DATABASE post OWNER post"
PGPASSWORD=post PGOPTIONS='--client-min-messages=warning' psql -h 127.0.0.1 -U post -d post -qf ../src/msg_log.sql
