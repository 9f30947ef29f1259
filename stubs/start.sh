#!/usr/bin/env bash
# Starts the simulated transceiver (stubs/RadioSimulator, a stand-in for the radio) behind a
# pseudo-terminal linked at /dev/ttyUSB0, then the program against it with the modem-line
# stand-in (stubs/ptyioctl.c) preloaded. Needs a display (DISPLAY, or run under xvfb-run).
# Usage: bash stubs/start.sh [uP serial number] [firmware version]
# RADIO_PORT sets another /dev/ttyUSB<n> link.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
port=${RADIO_PORT:-/dev/ttyUSB0}
dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/RadioSimulator" -nologo -v q
mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -o "$root/stubs/bin/ptyioctl.so" "$root/stubs/ptyioctl.c" -ldl

socat pty,raw,echo=0,link="$port" \
    EXEC:"mono $root/stubs/RadioSimulator/bin/Debug/net48/RadioSimulator.exe ${1:-UP0001} ${2:-1.0.1}" &
radio=$!
trap 'kill $radio 2>/dev/null' EXIT
for _ in $(seq 50); do [ -e "$port" ] && break; sleep 0.1; done

LD_PRELOAD="$root/stubs/bin/ptyioctl.so" MONO_IOMAP=all mono "$root/src/bin/Debug/net48/PasscodeGen.exe"
