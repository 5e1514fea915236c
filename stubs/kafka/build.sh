#!/bin/sh
# Build the Kafka stand-in: ./build.sh <outdir> [<librdkafka.so>]
# Without a .so path, picks the one from the librdkafka.redist NuGet package for this machine.
set -e
out="${1:?usage: build.sh <outdir> [<librdkafka.so>]}"
so="$2"
if [ -z "$so" ]; then
  native="$HOME/.nuget/packages/librdkafka.redist/2.16.0/runtimes"
  case "$(uname -m)" in
    x86_64) so="$native/linux-x64/native/centos8-librdkafka.so" ;;   # the plain one needs libsasl2
    aarch64|arm64) so="$native/linux-arm64/native/librdkafka.so" ;;
    *) echo "build.sh: no librdkafka.so for $(uname -m)" >&2; exit 1 ;;
  esac
fi
[ -f "$so" ] || { echo "build.sh: $so not found" >&2; exit 1; }
mkdir -p "$out"
gcc -O2 -Wall -o "$out/kafkastub" "$(dirname "$0")/kafkastub.c" -ldl -lpthread
echo "built $out/kafkastub; start with: $out/kafkastub <listen-port> $so"
