#!/usr/bin/env bash
# Stops what start.sh started.
[ -f /tmp/garronor-nginx.pid ] && nginx -c /tmp/garronor-nginx.conf -s quit 2>/dev/null
[ -f /tmp/garronor-mono.pid ] && kill "$(cat /tmp/garronor-mono.pid)" 2>/dev/null && rm -f /tmp/garronor-mono.pid
[ -f /tmp/garronor-started-mariadb ] && (service mariadb stop >/dev/null 2>&1 || mysqladmin -uroot shutdown) && rm -f /tmp/garronor-started-mariadb
true
