#!/usr/bin/env bash
# Stand-in for the gateway's real server certificate: puts the self-signed localhost/127.0.0.1
# certificate beside this script (cert.pem, key.pem; made once with openssl, 10 years) with its
# private key into Mono's LocalMachine "My" store, where the gateway finds it by the thumbprint the
# sample config names, and trusts it. Prints the thumbprint. Idempotent.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
thumbprint=$(openssl x509 -in "$here/cert.pem" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')
serial=$(openssl x509 -in "$here/cert.pem" -noout -serial | sed 's/.*=//')
if ! certmgr -list -c -m My 2>/dev/null | grep -qi "$serial"; then
  openssl pkcs12 -export -in "$here/cert.pem" -inkey "$here/key.pem" -out "$work/cert.pfx" -passout pass:gateway \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  certmgr -add -c -m -p gateway My "$work/cert.pfx" >/dev/null
fi
certmgr -list -c -m Trust 2>/dev/null | grep -qi "$serial" || certmgr -add -c -m Trust "$here/cert.pem" >/dev/null
echo "$thumbprint"
