#!/usr/bin/env bash
# Builds everything and runs all tests under Mono; starts what the tests need first.
set -euo pipefail
cd "$(dirname "$0")/.."
export LANG=ru_RU.UTF-8 DOTNET_CLI_UI_LANGUAGE=en
dotnet test --nologo -v q
