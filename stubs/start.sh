#!/usr/bin/env bash
# Starts the notifications feature as the OMEN background service does, against the stub notification server
# (stubs/NotificationServer.cs) serving stubs/data. OMEN_DATA_FOLDER defaults to a new temporary folder.
set -e
cd "$(dirname "$0")/.."
export OMEN_DATA_FOLDER=${OMEN_DATA_FOLDER:-$(mktemp -d)}
port=${OMEN_SERVER_PORT:-5080}
mkdir -p "$OMEN_DATA_FOLDER"
[ -f "$OMEN_DATA_FOLDER/settings.json" ] || echo "{ \"NotificationServerUrl\": \"http://127.0.0.1:$port/\" }" > "$OMEN_DATA_FOLDER/settings.json"
echo "data folder: $OMEN_DATA_FOLDER"
dotnet build src/IXVEVO.Omen.Background.Start -v quiet -nologo
dotnet run --no-build --project stubs -- "$port" stubs/data &
trap 'kill $!' EXIT
dotnet run --no-build --project src/IXVEVO.Omen.Background.Start
