#!/usr/bin/env bash
# Runs a command against the stand-ins in stubs/ (built into stubs/bin by the test build):
# Mono maps kernel32.dll, hid.dll and setupapi.dll to the device stand-in and loads the WMI
# stand-in before the GAC's System.Management. The simulated devices live in $DEVSTUB_DIR; by
# default stubs/device/state, filled from the sample device list on first use.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export MONO_CONFIG="$stubs/device/mono.config"
export LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$stubs/bin${MONO_PATH:+:$MONO_PATH}"
export SystemDrive="${SystemDrive:-C:}"
if [ -z "${DEVSTUB_DIR:-}" ]; then
  export DEVSTUB_DIR="$stubs/device/state"
  [ -d "$DEVSTUB_DIR" ] || cp -r "$stubs/device/sample" "$DEVSTUB_DIR"
fi
exec "$@"
