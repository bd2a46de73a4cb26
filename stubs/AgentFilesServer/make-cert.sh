#!/usr/bin/env bash
# Makes the certificate of the stand-in agent-files server in the given folder (cert.pem, cert.key,
# cert.pfx with an empty password) and adds it to Mono's trust store for the current user.
set -euo pipefail
dir=$1
name='*.deployment.endpoint.ingress.evrolor.example'
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" -addext "subjectAltName=DNS:$name" \
  -keyout "$dir/cert.key" -out "$dir/cert.pem" 2>/dev/null
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/cert.key" -out "$dir/cert.pfx" \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:
cert-sync --user "$dir/cert.pem"
