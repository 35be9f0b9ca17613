#!/usr/bin/env bash
# Starts the plug-in the way its loading program would, with what it needs from stubs/: builds
# the example host and the stand-ins, starts the cloud service's stand-in on 127.0.0.1:18080,
# puts the example OrgInfo.json and policy into the working directory when they are missing,
# and runs the example host in the foreground (commands on standard input).
# Usage: example/start.sh [workingDirectory]   (default /tmp/plugin-wd)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
wd=$(realpath -m "${1:-/tmp/plugin-wd}")
port=18080

dotnet build -nologo -v q example/Host >/dev/null
dotnet build -nologo -v q stubs/cloud >/dev/null

mkdir -p "$wd/cloud"
[ -f "$wd/OrgInfo.json" ] || cp example/OrgInfo.json "$wd/"
[ -f "$wd/policy.json" ] || cp stubs/cloud/policy.json "$wd/"

mono stubs/cloud/bin/Debug/net48/Cloud.exe --port $port --policy "$wd/policy.json" --state "$wd/cloud" >"$wd/cloud.log" 2>&1 &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT
sleep 1

cd example/Host/bin/Debug/net48
mono Host.exe "$wd"
