#!/usr/bin/env bash
# Test harness (run as root; build the solution first). Stands in for the network and the serial
# ports: two network namespaces joined by a veth pair, the program's side (10.77.0.1, with
# --two-nics also 10.77.0.2) and the units' side (10.77.0.11, 10.77.0.12), where the transmitter
# stand-in runs; two serial ports made with socat, /dev/ttyUSB0 with a raw-protocol device stand-in
# behind it and /dev/ttyUSB1 with an RDM one. Runs COMMAND on the program's side with the pty shim
# preloaded and the machine's own UART hidden, then removes all it made and ends what it started.
# COMMAND finds in $IMPOSTOR_STUBS the stand-ins' log, what they received and their pid files.
# Usage: bash stubs/harness.sh [--two-nics] COMMAND...
set -u
two=0
if [ "${1:-}" = --two-nics ]; then two=1; shift; fi
top=$(cd "$(dirname "$0")/.." && pwd)
bin=bin/Debug/net48
app=impostor-app
units=impostor-units
export IMPOSTOR_STUBS=$(mktemp -d)
pids=()

cleanup() {
	kill "${pids[@]}" 2>/dev/null
	wait 2>/dev/null
	ip netns del $app 2>/dev/null
	ip netns del $units 2>/dev/null
	rm -rf /etc/netns/$app "$IMPOSTOR_STUBS"
}
trap cleanup EXIT

# Namespaces left by a run that was killed go first.
ip netns del $app 2>/dev/null
ip netns del $units 2>/dev/null
ip netns add $app && ip netns add $units || exit 1
ip link add veth-app netns $app type veth peer name veth-units netns $units || exit 1
ip -n $app addr add 10.77.0.1/24 dev veth-app
if [ $two = 1 ]; then ip -n $app addr add 10.77.0.2/24 dev veth-app; fi
ip -n $units addr add 10.77.0.11/24 dev veth-units
ip -n $units addr add 10.77.0.12/24 dev veth-units
for side in $app:veth-app $units:veth-units; do
	ip -n ${side%:*} link set lo up
	ip -n ${side%:*} link set ${side#*:} up
	ip -n ${side%:*} route add 224.0.0.0/4 dev ${side#*:}
done
mkdir -p /etc/netns/$app
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > /etc/netns/$app/hosts

gcc -shared -fPIC -o "$IMPOSTOR_STUBS/ptyshim.so" "$top/stubs/ptyshim.c" -ldl || exit 1
ip netns exec $units mono "$top/stubs/Transmitter/$bin/Transmitter.exe" "$IMPOSTOR_STUBS" &
pids+=($!)
n=0
for kind in raw rdm; do
	socat pty,raw,echo=0,link=/dev/ttyUSB$n pty,raw,echo=0,link="$IMPOSTOR_STUBS/$kind.pty" &
	pids+=($!)
	n=$((n + 1))
	while [ ! -e "$IMPOSTOR_STUBS/$kind.pty" ]; do sleep 0.1; done
	ip netns exec $units mono "$top/stubs/SerialDevice/$bin/SerialDevice.exe" $kind "$IMPOSTOR_STUBS/$kind.pty" "$IMPOSTOR_STUBS/$kind.bin" &
	pids+=($!)
	echo $! > "$IMPOSTOR_STUBS/$kind.pid"
done

ip netns exec $app env LD_PRELOAD="$IMPOSTOR_STUBS/ptyshim.so" sh -c \
	'for t in /dev/ttyS*; do [ -e "$t" ] && mount --bind /dev/null "$t"; done; exec "$@"' harness "$@"
