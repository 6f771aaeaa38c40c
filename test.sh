#!/usr/bin/env bash
# Builds every part and runs the tests: natively, then on x86_64 the tests that need the Windows
# host under Wine, which stands in for it.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build EvritorWESU.slnx
dotnet test tests/Tests.csproj --no-build --filter "Host!=Windows"

if [ "$(uname -m)" != x86_64 ]; then
  echo "Wine leg left out: Debian's wine is not known to run .NET on $(uname -m)."
  exit 0
fi
wine=/usr/lib/wine/wine64
if [ ! -x "$wine" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends wine64
fi
out=$(mktemp -d)
dotnet publish tests/Tests.csproj -r win-x64 --self-contained -o "$out"
dotnet publish stubs/InnoSetupStandIn -r win-x64 --self-contained -p:PublishSingleFile=true -p:PublishTrimmed=true -o "$out"
WINEPREFIX=$(mktemp -d) WINEDEBUG=-all "$wine" "$out/Tests.exe" -trait "Host=Windows"
