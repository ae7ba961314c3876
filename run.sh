#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds everything, starts the SQL Server stand-in on a
#                 fresh data folder and runs all tests, bounded in time.
# ./run.sh start  starts the program under Mono, with the stand-in running (data in ~/.jalsatix-data),
#                 on the display or under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null
fi
export MONO_IOMAP=all
port=14330  # SQLServerName in Options.xml
dotnet build stubs/SqlServer -o .build/sqlserver -nologo -v:q
dotnet build tests/JALSATIX.Tests -nologo -v:q
case "${1:-}" in
  test) data=$(mktemp -d) ;;
  start) data=~/.jalsatix-data ;;
  *) echo "usage: $0 test|start"; exit 2 ;;
esac
pids=()
trap 'kill ${pids[@]} 2>/dev/null' EXIT
if [ "$1" = test ] || ! (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
  dotnet .build/sqlserver/SqlServer.dll $port "$data" & pids+=($!)
  for i in $(seq 100); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
fi
if [ "$1" = test ] || [ -z "${DISPLAY:-}" ]; then
  display=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3>"$display" 2>/dev/null & pids+=($!)
  for i in $(seq 600); do [ -s "$display" ] && break; sleep 0.1; done
  export DISPLAY=:$(cat "$display")
fi
if [ "$1" = test ]; then
  timeout 900 dotnet test tests/JALSATIX.Tests --no-build
else
  mono bin/Debug/net48/JALSATIX.exe
fi
