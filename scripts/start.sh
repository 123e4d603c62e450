#!/usr/bin/env bash
# Starts MariaDB, the stand-ins of stubs/ (Valridex portal and licence server, which always
# refuses) on http://127.0.0.1:5100, and the program (dashboard on http://127.0.0.1:5000) with
# its settings passed as environment variables; an appsettings.Local.json beside the program
# overrides them.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
bash scripts/deps.sh
dotnet build stubs -c Release -o .run/stubs
dotnet build src -c Release -o .run/app

STUBS_URL=http://127.0.0.1:5100
dotnet .run/stubs/RalviBex.Stubs.dll --urls "$STUBS_URL" &
STUBS_PID=$!
trap 'kill $STUBS_PID 2>/dev/null || true' EXIT
for _ in $(seq 1 30); do
  (exec 3<>/dev/tcp/127.0.0.1/5100) 2>/dev/null && break
  sleep 1
done

export ConnectionStrings__ValridexDb="${RALVIBEX_DB:-Server=127.0.0.1;Port=3306;Database=ralvibex;User=ralvibex;Password=ralvibex;}"
export Licensing__ServerUrl="$STUBS_URL"
export Licensing__ApiKey=stand-in-key
export ValridexOptions__ChromeDriverPath=/usr/bin/chromedriver
# No network beyond this machine here: the update check stays off.
export ValridexOptions__AutoUpdateEnabled=false
dotnet .run/app/RalviBex.dll "$@"
