#!/usr/bin/env bash
# Builds PrivaFen and runs its tests under Mono and Xvfb, with C:\ paths reaching a folder named C:.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
# The newer release that the relay stand-in offers in the update tests.
dotnet build -v q src -c Release -p:Version=1.1.0
MONO_IOMAP=all xvfb-run -a dotnet test tests/PrivaFen.Tests
