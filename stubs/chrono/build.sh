#!/usr/bin/env bash
# Builds the native stand-ins (no solver inside: see the top of chrono.c and netgen.c) into
# stubs/build/: libChronoAdapter.so and libNetgenAdapter.so. Needs gcc and libcjson-dev.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$here/../build"
mkdir -p "$out"
flags=(-shared -fPIC -O2 -std=gnu11 -Wall -Wextra -fvisibility=hidden)
gcc "${flags[@]}" -o "$out/libChronoAdapter.so" "$here/chrono.c" -lcjson -lm
gcc "${flags[@]}" -o "$out/libNetgenAdapter.so" "$here/netgen.c" -lcjson
echo "stand-ins built in $(cd "$out" && pwd)"
