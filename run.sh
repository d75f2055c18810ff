#!/usr/bin/env bash
# ./run.sh test: builds everything and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-}" in
  test) dotnet test tests/Mivolin.Infrastructure.Tests ;;
  *) echo "usage: ./run.sh test" >&2; exit 2 ;;
esac
