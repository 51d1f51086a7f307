#!/usr/bin/env bash
# Makes the localhost certificate of the web API stand-in (stubs/Server) and makes this machine trust it.
# Writes localhost.crt / localhost.key into $VELTAREX_CERT_DIR (default /etc/veltarex-cert), where the
# server reads them, and installs the certificate into the system trust store. Idempotent.
set -euo pipefail
DIR="${VELTAREX_CERT_DIR:-/etc/veltarex-cert}"
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null 2>&1; then
    apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p "$DIR"
if [ ! -s "$DIR/localhost.crt" ] || [ ! -s "$DIR/localhost.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -keyout "$DIR/localhost.key" -out "$DIR/localhost.crt" -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
fi
if ! cmp -s "$DIR/localhost.crt" /usr/local/share/ca-certificates/veltarex-localhost.crt; then
    cp "$DIR/localhost.crt" /usr/local/share/ca-certificates/veltarex-localhost.crt
    update-ca-certificates >/dev/null 2>&1
fi
echo "certificate: $DIR/localhost.crt (trusted)"
