#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout, installing what the build needs.
set -euo pipefail
cd "$(dirname "$0")"
# The LiveKit stand-in is C++ built against Debian's protobuf.
if ! command -v protoc >/dev/null || ! command -v cmake >/dev/null || [ ! -e /usr/include/google/protobuf/util/json_util.h ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y cmake g++ protobuf-compiler libprotobuf-dev
fi
cmake -S stubs/livekit_ffi -B stubs/livekit_ffi/build -DCMAKE_BUILD_TYPE=Release
cmake --build stubs/livekit_ffi/build -j2
dotnet build BrideDex.slnx
dotnet test BrideDex.slnx --no-build
