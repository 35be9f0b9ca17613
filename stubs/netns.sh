#!/usr/bin/env bash
# Stand-in for the network the plug-in's machine is on: a network namespace whose one NIC (eth0,
# one end of a veth pair, 192.0.2.2/24 and 2001:db8::2/64, default routes via .1 / ::1 of those
# networks) leads nowhere (the other end, left in this namespace, has no address), and the
# network's own DNS resolver: dnsmasq on 192.0.2.53 (held by the namespace's loopback, as the
# plug-in skips a NIC whose resolver is one of its own addresses), answering from its own
# records only, named by /etc/netns/<name>/resolv.conf. Every DNS query sent inside is answered
# inside.
# Usage: stubs/netns.sh up|down [name]   (as root; default name plugin-net)
set -eu
ns=${2:-plugin-net}
peer=veth-${ns:0:10}

case "$1" in
up)
    "$0" down "$ns" 2>/dev/null || true
    ip netns add "$ns"
    ip link add "$peer" type veth peer name eth0 netns "$ns"
    ip link set "$peer" up
    ip -n "$ns" link set lo up
    ip -n "$ns" addr add 192.0.2.2/24 dev eth0
    ip -n "$ns" addr add 192.0.2.53/32 dev lo
    ip -n "$ns" -6 addr add 2001:db8::2/64 dev eth0 nodad
    ip -n "$ns" link set eth0 up
    ip -n "$ns" route add default via 192.0.2.1
    ip -n "$ns" -6 route add default via 2001:db8::1
    mkdir -p "/etc/netns/$ns"
    printf 'search corp.example.test\nnameserver 192.0.2.53\n' > "/etc/netns/$ns/resolv.conf"
    ip netns exec "$ns" dnsmasq --no-resolv --no-hosts --bind-interfaces --listen-address=192.0.2.53 \
        --pid-file="/run/dnsmasq-$ns.pid" --local=/example.test/ \
        --host-record=intranet.example.test,192.0.2.110 \
        --host-record=files.example.test,192.0.2.111 \
        --host-record=server.corp.example.test,192.0.2.112
    ;;
down)
    [ -f "/run/dnsmasq-$ns.pid" ] && kill "$(cat "/run/dnsmasq-$ns.pid")" 2>/dev/null || true
    rm -f "/run/dnsmasq-$ns.pid"
    ip netns pids "$ns" 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip link del "$peer" 2>/dev/null || true
    ip netns del "$ns" 2>/dev/null || true
    rm -rf "/etc/netns/$ns"
    ;;
*)
    echo "usage: $0 up|down [name]" >&2
    exit 2
    ;;
esac
