#!/usr/bin/env bash
# Makes the relay stand-in's self-signed localhost certificate (not committed) and has this machine
# trust it; Mono's certificate store follows update-ca-certificates.
set -euo pipefail
cd "$(dirname "$0")"
[ -f localhost.pem ] && [ -f /usr/local/share/ca-certificates/fentatra-localhost.crt ] && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout localhost.key.pem -out localhost.pem 2>/dev/null
cp localhost.pem /usr/local/share/ca-certificates/fentatra-localhost.crt
update-ca-certificates >/dev/null
