#!/usr/bin/env bash
# Builds everything and runs all tests under Mono; starts what the tests need first:
# MariaDB on 127.0.0.1 with the user elderix/elderix, who may create the elderix* databases.
set -euo pipefail
cd "$(dirname "$0")/.."
export LANG=ru_RU.UTF-8 DOTNET_CLI_UI_LANGUAGE=en

if ! mariadb-admin -uroot status >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
mariadb -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'elderix'@'127.0.0.1' IDENTIFIED BY 'elderix';
CREATE USER IF NOT EXISTS 'elderix'@'localhost' IDENTIFIED BY 'elderix';
GRANT ALL ON `elderix%`.* TO 'elderix'@'127.0.0.1';
GRANT ALL ON `elderix%`.* TO 'elderix'@'localhost';
SQL

dotnet test --nologo -v q "$@"
