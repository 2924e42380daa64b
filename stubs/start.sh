#!/usr/bin/env bash
# Starts the example server as a server owner would: builds rf-license with the stand-in keys into
# stubs/server/resources/rf-license, starts the licensing stand-in on 127.0.0.1 (not with
# --no-api), and runs the FXServer stand-in console on stubs/server with the licensing host sent to
# it. The licensing stand-in stops when the console quits.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${RF_LICENSE_API_PORT:-30190}"
dotnet publish src/rf-license.csproj -c Release -p:RfKeyDirectory="$PWD/stubs/keys" -o stubs/server/resources/rf-license --nologo -v q
dotnet build stubs/LicenseServer -c Release --nologo -v q
dotnet build stubs/FXServer -c Release --nologo -v q
if [ "${1:-}" != "--no-api" ]; then
    dotnet stubs/LicenseServer/bin/Release/net10.0/LicenseServer.dll serve "$port" &
    trap 'kill $! 2>/dev/null' EXIT
fi
FXSERVER_HTTP_HOSTS="drabevia.example=http://127.0.0.1:$port" dotnet stubs/FXServer/bin/Release/net10.0/FXServer.dll stubs/server
