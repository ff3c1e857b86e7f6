#!/usr/bin/env bash
# Runs the Monitor as a user would on this machine: the application stand-in is built to out/ and
# the Monitor to out/MonitorHelper/, where ResolveTarget finds the application one folder up;
# stubs/ is put on PATH for wevtutil.exe. The arguments go to the Monitor and through it to the
# application.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"
build() { mkdir -p out; dotnet build "$1" -o "$2" -nologo > out/build.log 2>&1 || { cat out/build.log >&2; exit 1; }; }
build stubs/App out
build src/Monitor out/MonitorHelper
export PATH="$PWD/stubs:$PATH"
export EVRANEX_EVENT_LOG="${EVRANEX_EVENT_LOG:-$PWD/out/events.xml}"
export EVRANEX_CRASH_SERVICE_URL="${EVRANEX_CRASH_SERVICE_URL:-http://127.0.0.1:5080/}"
exec out/MonitorHelper/Monitor "$@"
