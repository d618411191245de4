#!/usr/bin/env bash
# Makes the relay stand-in's self-signed localhost certificate once per machine, outside any clone,
# and has this machine trust it (Mono's store follows update-ca-certificates); then copies it here
# for the build. Each new one gets its own subject, since Mono's store keeps an older certificate
# of the same subject in place of a new one.
set -euo pipefail
dir=/usr/local/share/fentatra
if [ ! -f $dir/localhost.key.pem ]; then
  mkdir -p $dir
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=FentaTra relay stand-in $(date +%s%N)/CN=localhost" \
    -addext subjectAltName=DNS:localhost -keyout $dir/localhost.key.pem -out $dir/localhost.pem 2>/dev/null
  cp $dir/localhost.pem /usr/local/share/ca-certificates/fentatra-localhost.crt
  update-ca-certificates >/dev/null 2>&1
fi
cp $dir/localhost.pem $dir/localhost.key.pem "$(dirname "$0")"
