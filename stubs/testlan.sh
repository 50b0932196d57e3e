#!/usr/bin/env bash
# The test LAN: runs the given command inside a fresh network namespace, so that no probe of the
# program, the stand-ins or the tests can leave this machine (shared/CAMERA.md, "The test LAN").
#   lan0/lan1  a veth pair, both up; lan0 is this PC at 198.18.0.1/24, lan1 has no address
#   lo         up, with the stand-in cameras' addresses 198.18.0.11 - 198.18.0.20
# A fresh sysfs is mounted so that Mono sees the namespace's own adapters (and reads a veth as Up).
# Usage: stubs/testlan.sh COMMAND [ARGS...]
set -e
if [ "$MXSCOUT_TESTLAN" = 1 ]; then exec "$@"; fi   # already inside
exec unshare -n -m bash -c '
set -e
mount -t sysfs sysfs /sys
ip link set lo up
ip link add lan0 type veth peer name lan1
ip addr add 198.18.0.1/24 dev lan0
ip link set lan0 up
ip link set lan1 up
for i in $(seq 11 20); do ip addr add 198.18.0.$i/32 dev lo; done
export MXSCOUT_TESTLAN=1
exec "$@"' testlan "$@"
