#!/usr/bin/env bash
# Builds the stand-ins and the example, starts the endpoint stand-in, runs the example against
# it (arguments: [user password [seconds]]) and stops the stand-in again.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/NetDiscovery
dotnet build -nologo -v q stubs/Endpoints/Endpoints.csproj >/dev/null
dotnet build -nologo -v q examples/Example/Example.csproj >/dev/null
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/NetDiscovery" NETDISCOVERY_SCAN_RANGE=127.0.0.1-127.0.0.5
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
ready="$(mktemp)"
mono stubs/Endpoints/bin/Debug/net48/Endpoints.exe stubs/network.xml >"$ready" &
endpoints=$!
trap 'kill $endpoints 2>/dev/null || true; rm -f "$ready"' EXIT
until grep -q ready "$ready"; do kill -0 $endpoints; sleep 0.2; done
mono examples/Example/bin/Debug/net48/Example.exe "$@"
