#!/usr/bin/env bash
# Builds and runs the tests. DNS protection's tests need the network stand-in (stubs/netns.sh:
# a namespace whose resolver is on this machine), so the tests run inside it, as root; the
# iphlpapi stand-in is built beside the plug-in's DLL first.
set -euo pipefail
cd "$(dirname "$0")/.."
ns=plugin-test
out=tests/Core.Tests/bin/Debug/net48

dotnet build -nologo tests/Core.Tests/Core.Tests.csproj
gcc -shared -fPIC -o "$out/libiphlpapi.so" stubs/iphlpapi/iphlpapi.c

stubs/netns.sh up "$ns"
trap 'stubs/netns.sh down "$ns"' EXIT
ip netns exec "$ns" dotnet test --no-build tests/Core.Tests/Core.Tests.csproj "$@"
