#!/usr/bin/env bash
# Builds every project and runs every test (see README). Run as root: the tests get a USB link,
# a network namespace whose loopback holds 169.254.2.1 with this host's name mapped to it, and a
# display (Xvfb) for the windows.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
NS=mobileconnect
dotnet build tests/MobileConnect.Tests.csproj
ip netns del $NS 2>/dev/null || true
ip netns add $NS
ip -n $NS link set lo up
ip -n $NS addr add 169.254.2.1/16 dev lo
mkdir -p /etc/netns/$NS
printf '127.0.0.1 localhost\n169.254.2.1 %s\n' "$(hostname)" > /etc/netns/$NS/hosts
ip netns exec $NS xvfb-run -a -s "-screen 0 1024x768x24" dotnet test --no-build tests/MobileConnect.Tests.csproj "$@"
