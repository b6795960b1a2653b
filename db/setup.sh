#!/usr/bin/env bash
# Starts PostgreSQL and creates the message log's user, database and table (src/msg_log.sql) that
# src/JalraRix.xml names, on loopback. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
ver=$(ls /etc/postgresql | sort -n | tail -1)
# A machine copied while PostgreSQL ran keeps its pid and lock files, whose numbers may belong to other
# processes or to a postgres that was killed and never reaped (a zombie, which still blocks a start).
stale() { ! awk '$2 == "(postgres)" && $3 != "Z" { ok = 1 } END { exit !ok }' "/proc/$(head -1 "$1")/stat" 2>/dev/null; }
for _ in $(seq 30); do
    pg_isready -q -h 127.0.0.1 && break
    for f in "/var/lib/postgresql/$ver/main/postmaster.pid" /var/run/postgresql/.s.PGSQL.*.lock; do
        [ -f "$f" ] && stale "$f" && rm -f "$f"
    done
    pg_ctlcluster "$ver" main start || true
    sleep 1
done
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname='post'")" = 1 ] || sql "CREATE ROLE post LOGIN PASSWORD 'post'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname='post'")" = 1 ] || sql "CREATE DATABASE post OWNER post"
PGPASSWORD=post PGOPTIONS='--client-min-messages=warning' psql -h 127.0.0.1 -U post -d post -qf ../src/msg_log.sql
