#!/usr/bin/env bash
# Starts the app, runs the tests against it over HTTP, stops what it started.
cd "$(dirname "$0")/.."
./scripts/start.sh || { ./scripts/stop.sh; exit 1; }
dotnet test tests/GarroNor.Tests --logger "console;verbosity=normal"
rc=$?
./scripts/stop.sh
exit $rc
