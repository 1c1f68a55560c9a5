#!/usr/bin/env bash
# Builds the native stand-in (native.c) with gcc and packs it into OUTDIR/native.gz under the
# two names the program loads, ou.oS (the SDK) and PG.oS (the player): bash build.sh OUTDIR
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/out}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libnative.so" "$here/native.c" -lpthread
python3 "$here/pack.py" "$out/native.gz" "ou.oS=$out/libnative.so" "PG.oS=$out/libnative.so"
