#!/usr/bin/env bash
# Builds everything and runs all tests under Mono; starts what the tests need first:
# MariaDB on 127.0.0.1 with the user elderix/elderix, who may create the elderix* databases,
# and Xvfb with a tray for the tray app.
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

# the tray app's tests need an X display with a tray
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:97
  if ! pgrep -f "Xvfb $DISPLAY" >/dev/null; then
    Xvfb $DISPLAY -screen 0 800x600x24 -nolisten tcp >/dev/null 2>&1 &
    sleep 1
    trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
    sleep 1
  fi
fi

dotnet test --nologo -v q "$@"
