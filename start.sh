#!/usr/bin/env bash
# Starts what PlanNotification runs against here: MariaDB with contract_db, and the SMTP stand-in.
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
# The SMTP stand-in (stubs/SmtpStub), in the background, until port 587 answers.
smtp_answers() { (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; }
if ! smtp_answers; then
    dotnet build stubs/SmtpStub >/dev/null
    (cd stubs/SmtpStub && exec nohup dotnet bin/Debug/net10.0/SmtpStub.dll ../../src/PlanNotification/App.config >>smtpstub.log 2>&1) &
    for i in $(seq 60); do smtp_answers && break; sleep 1; done
fi
smtp_answers
