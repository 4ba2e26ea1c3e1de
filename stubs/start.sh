#!/usr/bin/env bash
# Starts the app as a person uses it: the server stand-in on 127.0.0.1, then the phone stand-in
# pointed at it; the server stops when the phone ends. Commands are read from standard input.
# Usage: bash stubs/start.sh [--data <folder>]      (PORT=5080 by default)
set -e
cd "$(dirname "$0")/.."
port=${PORT:-5080}
dotnet build RadioOnline.sln -nologo -v q -clp:ErrorsOnly >&2
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://127.0.0.1:$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 1 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done
dotnet stubs/Device/bin/Debug/net10.0/Device.dll --api "http://127.0.0.1:$port/api" "$@"
