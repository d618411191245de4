#!/usr/bin/env bash
# Installs what PrivaFen needs here when missing (Mono, Xvfb, OpenSSL), makes and trusts the relay
# stand-in's localhost certificate, and builds the client and the relay stand-in.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-complete xvfb xauth openssl >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update && apt-get install -y mono-complete xvfb xauth openssl
fi
bash stubs/Relay/setup-cert.sh
dotnet build -v q stubs/Relay
dotnet build -v q src
