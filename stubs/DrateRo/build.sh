#!/bin/sh
# Builds libDrateRo.so (stand-in for DrateRo.dll) into the given output directory.
# Usage: build.sh OUTDIR
set -eu
if [ $# -ne 1 ]; then
    echo "usage: $0 OUTDIR" >&2
    exit 2
fi
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
gcc -shared -fPIC -O2 -Wall -Wextra -o "$1/libDrateRo.so" "$here/DrateRo.c"
