#!/bin/bash
# Starts SIDEXIS_iX_Server.exe as a user would: builds it, lays out .run/, starts the database
# server stand-in, binds the HTTPS certificate for Mono's listener and opens the window (under
# Xvfb when there is no display). Stop it with Ctrl+C or by closing the window.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
RUN=$ROOT/.run
PORT=9443
scripts/install.sh
dotnet build -c Release -v q -nologo 001_SIDEXISiXServer/src/SIDEXIS_iX_Server/SIDEXIS_iX_Server.csproj
scripts/layout.sh "$RUN"
httpcfg -del -port $PORT >/dev/null 2>&1 || true
httpcfg -add -port $PORT -p12 002_SetupUtil/src/Resources/SidexisiX_SSL.pfx -pwd PFX_PASSWORD_PLACEHOLDER >/dev/null
/usr/bin/python3 stubs/sidexis4-db/server.py --port 18080 > "$RUN/db.log" 2>&1 &
DB=$!
trap 'kill $DB 2>/dev/null' EXIT
sleep 1
cd "$RUN"
export NGOPTMAN_DIR=$RUN/sidexis MONO_IOMAP=all
echo "Starting the server on https://localhost:$PORT (working folder .run, database stand-in on port 18080)"
SERVER="$ROOT/001_SIDEXISiXServer/src/SIDEXIS_iX_Server/bin/Release/net48/SIDEXIS_iX_Server.exe"
if [ -n "$DISPLAY" ]; then mono "$SERVER"; else xvfb-run -a mono "$SERVER"; fi
