#!/usr/bin/env bash
# Builds every project and runs every test (see README).
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/MobileConnect.Tests.csproj "$@"
