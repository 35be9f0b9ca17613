#!/usr/bin/env bash
# Starts the plug-in the way its loading program would, with what it needs from stubs/, in a
# network namespace of its own (stubs/netns.sh: one NIC and the network's resolver), as root:
# builds the example host and the stand-ins, puts the proxy, the diagnostic tool and the
# iphlpapi stand-in beside the plug-in's DLL, starts the cloud service's stand-in on
# 127.0.0.1:18080 and the service's resolvers on 127.0.0.2 (ports 53, 443) and [::1]:443, puts
# the example OrgInfo.json and policy into the working directory when they are missing, and runs
# the example host in the foreground (commands on standard input).
# Usage: example/start.sh [workingDirectory]   (default /tmp/plugin-wd)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
wd=$(realpath -m "${1:-/tmp/plugin-wd}")
ns=plugin-net
bin=example/Host/bin/Debug/net48

for project in example/Host stubs/cloud stubs/resolver stubs/dnscryptproxy stubs/diagnostic; do
    dotnet build -nologo -v q "$project" >/dev/null
done
gcc -shared -fPIC -o "$bin/libiphlpapi.so" stubs/iphlpapi/iphlpapi.c
cp stubs/iphlpapi/Core.dll.config stubs/dnscryptproxy/bin/Debug/net48/dnscryptproxy.exe \
    stubs/diagnostic/bin/Debug/net48/UmbrellaDiagnostic.exe "$bin/"

mkdir -p "$wd/cloud"
[ -f "$wd/OrgInfo.json" ] || cp example/OrgInfo.json "$wd/"
[ -f "$wd/policy.json" ] || cp stubs/cloud/policy.json "$wd/"

stubs/netns.sh up "$ns"
trap '"$root/stubs/netns.sh" down "$ns"' EXIT
ip netns exec "$ns" mono stubs/cloud/bin/Debug/net48/Cloud.exe --port 18080 --policy "$wd/policy.json" --state "$wd/cloud" >"$wd/cloud.log" 2>&1 &
ip netns exec "$ns" mono stubs/resolver/bin/Debug/net48/Resolver.exe --listen 127.0.0.2:53 --listen 127.0.0.2:443 --listen '[::1]:443' \
    --zone stubs/resolver/zone.txt --originid 42 >"$wd/resolver.log" 2>&1 &
sleep 1

cd "$bin"
ip netns exec "$ns" mono Host.exe "$wd"
