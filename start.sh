#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in with src/Schema.sql and stubs/Sample.sql, and runs the
# service under mono-service in the foreground. Ctrl-C stops the service (OnStop), then the stand-in.
# The event log is under run/log/Application/, the SQLite file is run/escala.db.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src && dotnet build stubs/SqlServer
rm -rf run && mkdir -p run/log
port=$(sed -n 's/.*"serverName":"[^,]*,\([0-9]*\)".*/\1/p' stubs/Escala.json)
setsid dotnet stubs/SqlServer/bin/SqlServer.dll "$port" run/escala.db src/Schema.sql stubs/Sample.sql &
standin=$!
trap 'kill $standin' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.5; done
trap : INT
MONO_EVENTLOG_TYPE=local:$PWD/run/log mono-service --no-daemon -d:src/bin/Debug/net48 -l:$PWD/run/service.lock \
  Dorbera.Tecnologia.EscalaSwarm.exe localhost ESCALA ESCALASWARM || true
