#!/usr/bin/env bash
# The program's commands: bash run.sh test | start | schedule YEAR | stop
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

setup() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
  fi
}

build() {
  dotnet build CGSSDataTransfer.sln -nologo -v q
}

case "${1:-}" in
  test)
    setup; build
    dotnet test CGSSDataTransfer.sln --no-build -nologo ;;
  *)
    echo "usage: bash run.sh test" >&2; exit 2 ;;
esac
