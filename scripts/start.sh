#!/usr/bin/env bash
# Builds the program, starts MariaDB and runs the program in the console.
set -e
cd "$(dirname "$0")/.."
bash scripts/db.sh
dotnet build Express_Core.sln -c Debug
cd 001_ExpressCore/bin/Debug/net10.0
exec dotnet Express_Core.dll --console "$@"
