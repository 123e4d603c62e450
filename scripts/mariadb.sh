#!/usr/bin/env bash
# Starts MariaDB (Debian's mariadb-server stands for MySQL) on 127.0.0.1:3306 without systemd,
# installing it when missing, and creates the user the program and the tests sign in with.
# Idempotent: a server that already answers is left running.
set -euo pipefail
DB_USER=${DB_USER:-ralvibex}
DB_PASSWORD=${DB_PASSWORD:-ralvibex}

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld /var/log/mysql
  chown mysql:mysql /run/mysqld /var/log/mysql
  if [ ! -d /var/lib/mysql/mysql ]; then
    mariadb-install-db --user=mysql >/dev/null
  fi
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 \
    --log-error=/var/log/mysql/ralvibex-mariadb.log >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin ping --silent >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin ping --silent >/dev/null 2>&1 || { echo "MariaDB did not start" >&2; exit 1; }
fi

mariadb -uroot <<SQL
CREATE USER IF NOT EXISTS '${DB_USER}'@'127.0.0.1' IDENTIFIED BY '${DB_PASSWORD}';
CREATE USER IF NOT EXISTS '${DB_USER}'@'localhost' IDENTIFIED BY '${DB_PASSWORD}';
GRANT ALL PRIVILEGES ON *.* TO '${DB_USER}'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO '${DB_USER}'@'localhost';
FLUSH PRIVILEGES;
SQL
