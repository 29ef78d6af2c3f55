#!/usr/bin/env bash
# Builds everything and runs all tests (starts MariaDB first).
set -e
cd "$(dirname "$0")/.."
bash scripts/db.sh
dotnet build Express_Core.sln -c Debug
dotnet test tests/Express_Core.Tests.csproj --no-build -c Debug "$@"
