#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout, installing what the build needs.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BrideDex.slnx
dotnet test BrideDex.slnx --no-build
