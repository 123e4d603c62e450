#!/usr/bin/env bash
# Builds and runs the tests: starts MariaDB (scripts/mariadb.sh), installs Chromium, jQuery and sqlite3
# (scripts/deps.sh), then dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
bash scripts/deps.sh
dotnet test tests/RalviBex.Tests "$@"
