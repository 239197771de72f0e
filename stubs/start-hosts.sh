#!/usr/bin/env bash
# Stand-in hosts for PelteVio on this machine, as root, safe to run twice: PostgreSQL in place of the
# LIMS Oracle database (role, schema and database lims_sys / lims, tables from lims_schema.sql),
# OpenSSH's sshd on 127.0.0.1:22 as the client's SFTP server with the user from App.config, and
# every folder that App.config names.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
config="$here/../src/App.config"
setting() { sed -n "s|.*key=\"$1\" value=\"\([^\"]*\)\".*|\1|p" "$config"; }

if ! dpkg -s postgresql-15 openssh-server >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-15 openssh-server
fi

# PostgreSQL: the role and the schema share the name lims_sys, so both plain and lims_sys.-prefixed
# table names resolve.
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
as_postgres() { PGOPTIONS=--client-min-messages=warning runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'lims_sys'")" = 1 ] ||
  as_postgres -c "CREATE ROLE lims_sys LOGIN PASSWORD 'lims_sys'"
[ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'lims'")" = 1 ] ||
  as_postgres -c "CREATE DATABASE lims OWNER lims_sys"
as_postgres -d lims -c "CREATE SCHEMA IF NOT EXISTS lims_sys AUTHORIZATION lims_sys"
PGPASSWORD=lims_sys PGOPTIONS=--client-min-messages=warning psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U lims_sys -d lims -f "$here/lims_schema.sql"

# SFTP: a local user with the App.config name and password, owning the remote folders.
user=$(setting userNameFtp)
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$(setting passwordFtp)" | chpasswd
install -d -o "$user" "$(setting remoteFilePathFtp)" "$(setting AlreadyInNautilusFilePathFtp)"
ssh-keygen -A
mkdir -p /run/sshd
pgrep -x sshd >/dev/null || /usr/sbin/sshd -o ListenAddress=127.0.0.1 -o Port=22 -o PasswordAuthentication=yes

# Local folders.
for key in InputFolderMaterial InputFolderEnvironment OutputFolderMaterial OutputFolderEnvironment LogPath MailPickupFolder; do
  mkdir -p "$(setting "$key")"
done
