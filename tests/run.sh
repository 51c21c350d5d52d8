#!/usr/bin/env bash
# Builds the stand-ins, the library and the tests, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/NetDiscovery
dotnet build -nologo -v q stubs/Endpoints/Endpoints.csproj
dotnet build -nologo -v q tests/MelsaVex.Tests/MelsaVex.Tests.csproj
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/NetDiscovery" NETDISCOVERY_SCAN_RANGE=127.0.0.1-127.0.0.9
export MONO_REGISTRY_PATH="$(mktemp -d)"
export PATH="$PWD/stubs/netsh:$PATH" NETSH_STATE_FILE="$MONO_REGISTRY_PATH/netsh-firewall-state"
log="$(mktemp)"
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" \
    tests/MelsaVex.Tests/bin/Debug/net48/MelsaVex.Tests.dll -noshadow | tee "$log" || status=$?
total=$(sed -n 's/.*Total: \([0-9]*\),.*/\1/p' "$log")
failed=$(sed -n 's/.*Failed: \([0-9]*\),.*/\1/p' "$log")
errors=$(sed -n 's/.*Errors: \([0-9]*\),.*/\1/p' "$log")
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $status
