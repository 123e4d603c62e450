#!/usr/bin/env bash
# Builds and runs the tests: starts MariaDB (scripts/mariadb.sh), then dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/mariadb.sh
dotnet test tests/RalviBex.Tests "$@"
