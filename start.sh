#!/usr/bin/env bash
# Runs the diagnostic on the sample farm, the way a user runs it on a farm server:
#   bash start.sh -farm
# It builds the program, starts the SQL Server stand-in on the loopback port that stubs/farm.xml names,
# runs SPTool with the given switches (and standard input, for -sql) and stops the stand-in after.
set -e
root=$(cd "$(dirname "$0")" && pwd)
log=$(mktemp)
for project in src/SPTool stubs/SqlServer; do
  dotnet build "$root/$project" -nologo -v q > "$log" || { cat "$log" >&2; exit 1; }
done
port=$(sed -n 's/.*address="127\.0\.0\.1,\([0-9]*\)".*/\1/p' "$root/stubs/farm.xml" | head -1)
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$port" "$root/stubs/SqlServer/server.sql" > /dev/null &
server=$!
trap 'kill $server 2> /dev/null' EXIT
for i in $(seq 100); do
  (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break
  sleep 0.1
done
SPFARM="$root/stubs/farm.xml" dotnet "$root/src/SPTool/bin/Debug/net10.0/SPTool.dll" "$@"
