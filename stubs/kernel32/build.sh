#!/bin/sh
# Builds libkernel32stub.so (stand-in for kernel32's SetConsoleCtrlHandler) into the given output directory.
# Usage: build.sh OUTDIR
set -eu
if [ $# -ne 1 ]; then
    echo "usage: $0 OUTDIR" >&2
    exit 2
fi
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
gcc -shared -fPIC -O2 -Wall -Wextra -pthread -o "$1/libkernel32stub.so" "$here/kernel32.c"
