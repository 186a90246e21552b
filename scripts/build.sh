#!/usr/bin/env bash
# Builds GarroNor into bin/ (one build at a time).
set -e
cd "$(dirname "$0")/.."
exec flock /tmp/garronor-build.lock dotnet build GarroNor.csproj -nologo -v q "$@"
