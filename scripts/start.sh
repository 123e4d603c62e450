#!/usr/bin/env bash
# Starts MariaDB and the program (dashboard on http://127.0.0.1:5000) with its settings passed
# as environment variables; an appsettings.Local.json beside the program overrides them.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
dotnet build src -c Release -o .run/app
export ConnectionStrings__ValridexDb="${RALVIBEX_DB:-Server=127.0.0.1;Port=3306;Database=ralvibex;User=ralvibex;Password=ralvibex;}"
# No network beyond this machine here: the update check stays off.
export ValridexOptions__AutoUpdateEnabled=false
exec dotnet .run/app/RalviBex.dll "$@"
