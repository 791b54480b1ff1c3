#!/usr/bin/env bash
# Starts what PlanNotification runs against here: MariaDB with contract_db.
# Run it as root; run twice, it does no harm.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb status >/dev/null || service mariadb start
conn=$(grep -o 'Uid=[^;]*;Pwd=[^;"]*' src/PlanNotification/App.config)
user=${conn#Uid=}; user=${user%%;*}; pass=${conn#*;Pwd=}
mariadb <<SQL
create database if not exists contract_db;
create user if not exists '$user'@'localhost' identified by '$pass';
grant all on contract_db.* to '$user'@'localhost';
SQL
mariadb contract_db < src/PlanNotification/contract_db.sql
