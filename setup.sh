#!/usr/bin/env bash
# Installs what building, testing and running need (Debian): Mono, its FastCGI server, nginx, SQLite.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete mono-fastcgi-server4 nginx-light sqlite3
