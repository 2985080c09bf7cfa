#!/usr/bin/env bash
# Builds, starts the instrument's stand-in on ./COM7 in example/, runs the example there with the
# preload library that gives the pseudo-terminal its DTR line, then stops the stand-in.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/stubs/BDivStandIn" -v q -nologo
dotnet build "$root/example" -v q -nologo
cd "$root/example"
dotnet "$root/stubs/BDivStandIn/bin/Debug/net10.0/BDivStandIn.dll" COM7 < /dev/null &
standin=$!
trap 'kill $standin; rm -f COM7' EXIT
for _ in $(seq 100); do [ -L COM7 ] && break; sleep 0.1; done
LD_PRELOAD="$root/stubs/BDivStandIn/bin/Debug/net10.0/libmodemlines.so" \
    dotnet "$root/example/bin/Debug/net10.0/Example.dll" Devices.Evm
