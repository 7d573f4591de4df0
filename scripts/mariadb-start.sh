#!/usr/bin/env bash
# Starts a local MariaDB on 127.0.0.1:3306 for the MySQL data store (no systemd), and creates the
# database and user that src/ExecutionServer.config.xml names. Safe to run again: a running server
# is left as it is.
set -euo pipefail

DATADIR="${BPAS_MARIADB_DIR:-/var/tmp/bpas-mariadb}"
PORT="${BPAS_MARIADB_PORT:-3306}"
SOCKET="$DATADIR/mysqld.sock"
DB="${BPAS_DB_NAME:-bpas}"
DBUSER="${BPAS_DB_USER:-bpas}"
DBPASS="${BPAS_DB_PASSWORD:-bpas}"

if ! mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1; then
    if [ ! -d "$DATADIR/mysql" ]; then
        mkdir -p "$DATADIR"
        mariadb-install-db --user=root --datadir="$DATADIR" --skip-test-db >/dev/null
    fi
    mariadbd --no-defaults --user=root --datadir="$DATADIR" --socket="$SOCKET" --port="$PORT" \
        --bind-address=127.0.0.1 --pid-file="$DATADIR/mysqld.pid" --log-error="$DATADIR/error.log" >/dev/null 2>&1 &
    for _ in $(seq 1 60); do
        mariadb-admin --socket="$SOCKET" ping >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb-admin --socket="$SOCKET" ping >/dev/null
fi

# The tests create and drop databases of their own, so the user may do so on this local server.
mariadb --socket="$SOCKET" -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB\`;
CREATE USER IF NOT EXISTS '$DBUSER'@'127.0.0.1' IDENTIFIED BY '$DBPASS';
CREATE USER IF NOT EXISTS '$DBUSER'@'localhost' IDENTIFIED BY '$DBPASS';
GRANT ALL PRIVILEGES ON *.* TO '$DBUSER'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO '$DBUSER'@'localhost';
FLUSH PRIVILEGES;
SQL
echo "MariaDB is up on 127.0.0.1:$PORT (database $DB, user $DBUSER)"
