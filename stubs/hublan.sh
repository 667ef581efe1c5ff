#!/usr/bin/env bash
# Isolated virtual network for running the tool against stand-in hub devices (stubs/HubDevice), as
# root. Namespace hubtool holds the tool: loopback and the bridge hubbr with 10.55.0.1/24 and a route
# that carries the broadcast 255.255.255.255 out on it. Namespace hubdevN holds stand-in N at
# 10.55.0.(N+1)/24 on eth0, a veth whose other end, hubpN, is a port of hubbr. Nothing is attached
# to the machine's own interfaces.
#   up N    removes an earlier run's network, makes one with N stand-ins and waits until each listens
#   down    stops the stand-ins it started and deletes its namespaces
#   run N   builds, up N, runs the tool in hubtool on this terminal, and down when it ends
#   test    builds, up 2, runs the tests in hubtool, down, and exits with the tests' status
set -eu
cd "$(dirname "$0")/.."
pids=/run/hublan.pids
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 MSBUILDDISABLENODEREUSE=1

down() {
  if [ -f "$pids" ]; then
    while read -r pid; do kill "$pid" 2>/dev/null || true; done < "$pids"
    rm -f "$pids"
  fi
  for ns in $(ip netns list | grep -oE '^hub(tool|dev[0-9]+)\b' || true); do ip netns del "$ns"; done
}

up() {
  down
  ip netns add hubtool
  ip -n hubtool link set lo up
  ip -n hubtool link add hubbr type bridge
  ip -n hubtool addr add 10.55.0.1/24 dev hubbr
  ip -n hubtool link set hubbr up
  ip -n hubtool route add 255.255.255.255/32 dev hubbr
  for i in $(seq 1 "$1"); do
    ip netns add "hubdev$i"
    ip -n "hubdev$i" link set lo up
    ip link add "hubp$i" netns hubtool type veth peer name eth0 netns "hubdev$i"
    ip -n hubtool link set "hubp$i" master hubbr up
    ip -n "hubdev$i" addr add "10.55.0.$((i + 1))/24" dev eth0
    ip -n "hubdev$i" link set eth0 up
    ip netns exec "hubdev$i" dotnet stubs/HubDevice/bin/Debug/net10.0/HubDevice.dll > /dev/null &
    echo $! >> "$pids"
    until ip netns exec "hubdev$i" ss -Hlun 'sport = :55600' | grep -q .; do
      kill -0 $! || { echo "stand-in hubdev$i did not start" >&2; exit 1; }
      sleep 0.2
    done
  done
}

build() {
  for project in "$@"; do dotnet build --nologo -v q "$project"; done
}

case "${1:-}" in
  up) up "$2" ;;
  down) down ;;
  run)
    build src stubs/HubDevice
    trap down EXIT
    trap 'exit 130' INT
    up "$2"
    ip netns exec hubtool dotnet src/bin/Debug/net10.0/DiagnosticTool.dll
    ;;
  test)
    build tests/DiagnosticTool.Tests stubs/HubDevice
    trap down EXIT
    up 2
    ip netns exec hubtool dotnet test tests/DiagnosticTool.Tests --no-build
    ;;
  *) echo "usage: bash stubs/hublan.sh up N | down | run N | test" >&2; exit 2 ;;
esac
