#!/usr/bin/env bash
# Stand-in for K/3 Cloud's account database: PostgreSQL on a unix socket in /tmp (no TCP), database k3cloud,
# tables from stubs/schema.sql. Safe to run again; the data folder (KD_PGDATA) stays outside the checkout.
set -e
data=${KD_PGDATA:-/tmp/k3cloud-pgdata}
as=()
if [ "$(id -u)" = 0 ]; then as=(runuser -u postgres --); fi
if [ ! -s "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    if [ ${#as[@]} -gt 0 ]; then chown postgres "$data"; fi
    "${as[@]}" initdb -A trust -U postgres -D "$data" >/dev/null
fi
if ! pg_isready -q -h /tmp; then
    # a server that no longer answers on its socket (or only left its pid, socket and lock files behind) is stopped first
    "${as[@]}" pg_ctl stop -m immediate -D "$data" >/dev/null 2>&1 || true
    rm -f "$data/postmaster.pid" /tmp/.s.PGSQL.5432 /tmp/.s.PGSQL.5432.lock
    "${as[@]}" pg_ctl start -w -D "$data" -l "$data/server.log" -o "-c listen_addresses='' -k /tmp"
fi
psql -h /tmp -U postgres -d postgres -tAc "select 1 from pg_database where datname='k3cloud'" | grep -q 1 ||
    psql -h /tmp -U postgres -d postgres -qc "create database k3cloud"
psql -h /tmp -U postgres -d k3cloud -q -v ON_ERROR_STOP=1 -f "$(dirname "$0")/schema.sql"
