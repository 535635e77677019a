#!/usr/bin/env bash
# Installs what the tests run beside the .NET SDK and builds the stand-ins under stubs/
# (see README, "Stand-ins"). Safe to run again.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v tclsh >/dev/null || need+=(tcl)
command -v gcc >/dev/null || need+=(gcc libc6-dev)
dpkg -s libcjson-dev >/dev/null 2>&1 || need+=(libcjson-dev)
command -v gmsh >/dev/null || need+=(gmsh)
[ -x /usr/bin/python3 ] && /usr/bin/python3 -c 'import h5py' 2>/dev/null || need+=(python3-h5py)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q && apt-get install -y -q --no-install-recommends "${need[@]}"
fi

# The native stand-ins for ChronoAdapter and NetgenAdapter (no solve).
bash stubs/chrono/build.sh
