#!/usr/bin/env bash
# ./run.sh test | example: builds everything, starts redis-server and the GraphQL stand-in on
# loopback, runs the tests or the example against them, then stops what it started.
set -euo pipefail
cd "$(dirname "$0")"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# Prints a loopback port that nothing listens on.
free_port() {
  local port
  while port=$((20000 + RANDOM % 20000)); (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do :; done
  echo "$port"
}

# Waits until something listens on the port.
wait_port() {
  for _ in $(seq 150); do
    (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return
    sleep 0.2
  done
  echo "nothing listens on port $1" >&2
  exit 1
}

case "${1:-}" in
  test | example) ;;
  *) echo "usage: ./run.sh test|example" >&2; exit 2 ;;
esac

dotnet build tests/Mivolin.Infrastructure.Tests
dotnet build stubs/GraphQLServer

redis_port=$(free_port)
redis-server --bind 127.0.0.1 --port "$redis_port" --save '' --appendonly no >/dev/null &
pids+=($!)
wait_port "$redis_port"
export REDIS_CONNECTION="127.0.0.1:$redis_port"
export REDIS_CLOSED_CONNECTION="127.0.0.1:$(free_port)"

graphql_port=$(free_port)
export GRAPHQL_ENDPOINT="http://127.0.0.1:$graphql_port/graphql"
export GRAPHQL_API_KEY="key-$RANDOM$RANDOM"
dotnet stubs/GraphQLServer/bin/Debug/net10.0/GraphQLServer.dll --urls "http://127.0.0.1:$graphql_port" --ApiKey "$GRAPHQL_API_KEY" >/dev/null &
pids+=($!)
wait_port "$graphql_port"

if [[ $1 == test ]]; then
  dotnet test --no-build tests/Mivolin.Infrastructure.Tests
else
  dotnet run --no-build --project example
fi
