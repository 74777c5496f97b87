#!/bin/bash
# Setup for the feature-pack server stand-in: points api.beldenex.example at this machine and
# makes a self-signed certificate for it that the system store (curl) and Mono trust. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
grep -q "api.beldenex.example" /etc/hosts || echo "127.0.0.1 api.beldenex.example" >> /etc/hosts
if [ ! -f tls/server.crt ]; then
  mkdir -p tls
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=api.beldenex.example" \
    -addext "subjectAltName=DNS:api.beldenex.example" -keyout tls/server.key -out tls/server.crt
fi
cp tls/server.crt /usr/local/share/ca-certificates/api.beldenex.example.crt
update-ca-certificates --fresh
# Sync Mono's store once more: when a remade certificate replaces an old one, the first sync writes the new
# one and then deletes the old one's file, which has the same subject-hash name.
cert-sync /etc/ssl/certs/ca-certificates.crt
