#!/usr/bin/env bash
# Starts the stand-in for the product database: PostgreSQL with the database importad recreated
# from stubs/importad.sql, and a role for the user running this, who logs in through the local
# socket (peer authentication) as Integrated Security does on SQL Server.
set -e
cd "$(dirname "$0")"
user=$(id -un)
if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h)" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
read -r version cluster _ status _ <<<"$(pg_lsclusters -h | head -n1)"
[ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
psql_pg() { if [ "$user" = postgres ]; then psql -q "$@"; else su postgres -c "psql -q $(printf '%q ' "$@")"; fi; }
psql_pg -v ON_ERROR_STOP=1 -d postgres -c "do \$\$ begin if not exists (select from pg_roles where rolname = '$user') then create role \"$user\" login superuser; end if; end \$\$"
psql_pg -v ON_ERROR_STOP=1 -d postgres -c "set client_min_messages=warning" -c "drop database if exists importad with (force)" -c "create database importad owner \"$user\""
psql -q -v ON_ERROR_STOP=1 -d importad -f importad.sql >/dev/null
echo "database importad ready"
