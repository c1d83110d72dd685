#!/usr/bin/env bash
# Builds the solution and runs every test on a clean checkout: installs what is missing,
# starts PostgreSQL and creates the test role and database first.
set -euo pipefail
cd "$(dirname "$0")"

for tool in pg_ctlcluster dcmodify openssl curl socat gcc; do
    command -v "$tool" >/dev/null 2>&1 || missing=yes
done
if [ -n "${missing:-}" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql dcmtk openssl curl socat gcc >/dev/null
fi
stubs/macOS/install.sh
stubs/devices/install.sh

if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main >/dev/null
fi
cluster=$(pg_lsclusters -h | head -n 1)
if [ "$(echo "$cluster" | awk '{print $4}')" != online ]; then
    pg_ctlcluster $(echo "$cluster" | awk '{print $1, $2}') start
fi
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE galnezo LOGIN PASSWORD ''galnezo''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'galnezo') \gexec
DROP DATABASE IF EXISTS galnezo_test;
CREATE DATABASE galnezo_test OWNER galnezo;
DROP DATABASE IF EXISTS galnezo_web_test;
CREATE DATABASE galnezo_web_test OWNER galnezo;
SELECT 'CREATE DATABASE galnezo OWNER galnezo' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'galnezo') \gexec
SQL

export GALNEZO_TEST_CONNECTION="${GALNEZO_TEST_CONNECTION:-Host=127.0.0.1;Username=galnezo;Password=galnezo;Database=galnezo_test}"
export GALNEZO_WEB_TEST_CONNECTION="${GALNEZO_WEB_TEST_CONNECTION:-Host=127.0.0.1;Username=galnezo;Password=galnezo;Database=galnezo_web_test}"
dotnet build GalneZo.sln
dotnet test GalneZo.sln --no-build
