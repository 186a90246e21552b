#!/usr/bin/env bash
# Creates the garronor database anew and loads db/*.sql in name order.
set -e
cd "$(dirname "$0")/.."
mysql -uroot -e "DROP DATABASE IF EXISTS garronor"
mysql -uroot < db/00_database.sql
for f in db/*.sql; do
  [ "$f" = db/00_database.sql ] && continue
  mysql -ugarronor -pgarronor -h127.0.0.1 garronor < "$f"
done
