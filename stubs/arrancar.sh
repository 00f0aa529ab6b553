#!/usr/bin/env bash
# Starts the SQL Server stand-in for the tests and the example: MariaDB with the data of basedatos.sql,
# the TDS stand-in (stubs/SqlServer) on 127.0.0.1:1433, and Xvfb :99 for the library's message boxes.
set -e
cd "$(dirname "$0")"
service mariadb start
mariadb < basedatos.sql
dotnet build SqlServer -c Release -o /tmp/sqlserver-standin -v q -nologo
pkill -f sqlserver-standin/SqlServer.dll || true
nohup dotnet /tmp/sqlserver-standin/SqlServer.dll 1433 > /tmp/sqlserver-standin.log 2>&1 &
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.5; done
pgrep -x Xvfb > /dev/null || (nohup Xvfb :99 -screen 0 1024x768x24 > /dev/null 2>&1 &)
until [ -e /tmp/.X11-unix/X99 ]; do sleep 0.2; done
