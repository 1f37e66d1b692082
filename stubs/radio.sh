#!/usr/bin/env bash
# Stand-in for the cable and the radio. Usage: stubs/radio.sh COMMAND...
# Joins two pseudo-terminals with socat (/dev/ttyUSB9 is the program's end), starts the stand-in
# radio (stubs/RadioStub) on the other end with the memory image named by RADIO_IMAGE, if set,
# runs COMMAND with LD_PRELOAD=stubs/modemlines.so and RADIO_PORT=/dev/ttyUSB9, then stops both.
set -u
here=$(cd "$(dirname "$0")" && pwd)
stub="$here/RadioStub/bin/Debug/net48/RadioStub.exe"
[ -f "$here/modemlines.so" ] || gcc -shared -fPIC -o "$here/modemlines.so" "$here/modemlines.c" -ldl || exit 1
[ -f "$stub" ] || dotnet build -v q "$here/RadioStub" || exit 1

socat pty,raw,echo=0,link=/dev/ttyUSB9 pty,raw,echo=0,link=/tmp/radio-port &
socat_pid=$!
for _ in $(seq 50); do
  [ -e /dev/ttyUSB9 ] && [ -e /tmp/radio-port ] && break
  sleep 0.1
done
LD_PRELOAD="$here/modemlines.so" mono "$stub" /tmp/radio-port ${RADIO_IMAGE:+"$RADIO_IMAGE"} &
stub_pid=$!

RADIO_PORT=/dev/ttyUSB9 LD_PRELOAD="$here/modemlines.so" "$@"
rc=$?
kill "$stub_pid" "$socat_pid"
exit "$rc"
