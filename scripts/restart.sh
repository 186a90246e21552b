#!/usr/bin/env bash
# (Re)starts the Mono ASP.NET host of the app on 127.0.0.1:9000.
set -e
cd "$(dirname "$0")/.."
exec 9>/tmp/garronor-build.lock
flock 9
if [ -f /tmp/garronor-mono.pid ]; then kill "$(cat /tmp/garronor-mono.pid)" 2>/dev/null || true; sleep 1; fi
nohup fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 >/tmp/garronor-mono.log 2>&1 9>&- &
echo $! > /tmp/garronor-mono.pid
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/9000) 2>/dev/null && exit 0; sleep 0.5; done
echo "fastcgi-mono-server4 did not start" >&2; exit 1
