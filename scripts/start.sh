#!/usr/bin/env bash
# Starts MariaDB, loads db/, builds, and serves the app on http://127.0.0.1:8080 (nginx -> fastcgi-mono-server4).
set -e
cd "$(dirname "$0")/.."
if ! mysqladmin -uroot ping --silent 2>/dev/null; then
  (service mariadb start || (mysqld_safe >/tmp/garronor-mysqld.log 2>&1 &)) >/dev/null
  for i in $(seq 60); do mysqladmin -uroot ping --silent 2>/dev/null && break; sleep 1; done
  touch /tmp/garronor-started-mariadb
fi
./scripts/db.sh
./scripts/build.sh
./scripts/restart.sh
cat > /tmp/garronor-nginx.conf <<CONF
pid /tmp/garronor-nginx.pid;
error_log /tmp/garronor-nginx-error.log;
events {}
http {
  access_log off;
  underscores_in_headers on;
  server {
    listen 127.0.0.1:8080;
    root $PWD;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param HTTP_X_FORWARDED_FOR \$remote_addr;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
if [ -f /tmp/garronor-nginx.pid ] && kill -0 "$(cat /tmp/garronor-nginx.pid)" 2>/dev/null; then nginx -c /tmp/garronor-nginx.conf -s reload; else nginx -c /tmp/garronor-nginx.conf; fi
for i in $(seq 120); do
  [ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/refresh)" = 204 ] && { echo "GarroNor is up on http://127.0.0.1:8080"; exit 0; }
  sleep 1
done
echo "GarroNor did not answer; see /tmp/garronor-mono.log" >&2; exit 1
