#!/usr/bin/env bash
# Makes, once, the certificate the outbound stand-in serves HTTPS with (localhost and 127.0.0.1),
# and adds it to this machine's trust store, so the Edge's HTTPS-only update download is met as it is.
# Idempotent; run as root. Key and certificate: /etc/talroria-stubs/localhost.{key,crt}.
set -euo pipefail
dir=/etc/talroria-stubs
trusted=/usr/local/share/ca-certificates/talroria-stubs-localhost.crt
if [ ! -s "$dir/localhost.key" ] || [ ! -s "$dir/localhost.crt" ]; then
  mkdir -p "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.crt" "$trusted"; then
  cp "$dir/localhost.crt" "$trusted"
  update-ca-certificates >/dev/null
fi
