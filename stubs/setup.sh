#!/bin/bash
# Stand-in setup for the two PostgreSQL databases the program works on: the ERP's demo_data and
# the vendor's central InfoCenter_Data. Installs what is missing, starts this machine's
# PostgreSQL 15, creates the roles and databases with the names and passwords that
# src/FormMain.cs and src/KerRend.ini use, and demo_data_teszt, the tests' ERP database; loads the
# stand-in schemas beside this file, and maps pg.vendor.example to this machine. Run as root;
# running it again does no harm.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

missing=()
for package in mono-complete xvfb xauth postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# Ask the server itself: the status check and the server's start trust the pid and socket lock
# files that a machine's image may keep from a server that is gone.
if pg_isready -q; [ $? -eq 2 ]; then
    rm -f /var/run/postgresql/.s.PGSQL.5432.lock
    pg_ctlcluster 15 main start
fi

admin() { runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"; }

# database role password schema
create_database() {
    if [ -z "$(admin -tAc "SELECT 1 FROM pg_roles WHERE rolname = '$2'")" ]; then
        admin -c "CREATE ROLE \"$2\" LOGIN"
    fi
    admin -c "ALTER ROLE \"$2\" PASSWORD '$3'"
    if [ -z "$(admin -tAc "SELECT 1 FROM pg_database WHERE datname = '$1'")" ]; then
        admin -c "CREATE DATABASE \"$1\" OWNER \"$2\""
        admin -d "$1" -c "SET ROLE \"$2\"" -f "$4"
    fi
}

create_database demo_data demo '<demo-password>' "$here/erp_schema.sql"
create_database demo_data_teszt demo '<demo-password>' "$here/erp_schema.sql"
create_database InfoCenter_Data InfoCenterUser '<infocenter-password>' "$here/central_schema.sql"

grep -q '[[:space:]]pg\.vendor\.example' /etc/hosts || echo '127.0.0.1 pg.vendor.example' >> /etc/hosts
