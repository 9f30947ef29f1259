#!/usr/bin/env bash
# Builds and runs the tests with the modem-line stand-in (stubs/ptyioctl.c) preloaded, so that
# the real ComPortManager can open the simulated transceiver's pseudo-terminal. Needs a display
# (DISPLAY, or run under xvfb-run) for the tests that make controls.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -o "$root/stubs/bin/ptyioctl.so" "$root/stubs/ptyioctl.c" -ldl
LD_PRELOAD="$root/stubs/bin/ptyioctl.so" dotnet test "$root/tests/PasscodeGen.Tests" "$@"
