#!/usr/bin/env bash
# Makes the certificate of the stand-in agent-files server in the given folder (cert.pem, cert.key,
# cert.pfx with an empty password) and has Mono trust it for the current user, in place of any
# certificate that an earlier run made.
set -eu
dir=$1
name='*.deployment.endpoint.ingress.evrolor.example'
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" -addext "subjectAltName=DNS:$name" \
  -keyout "$dir/cert.key" -out "$dir/cert.pem" 2>/dev/null
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/cert.key" -out "$dir/cert.pfx" \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:
certmgr -list -c Trust | grep -F -A4 "Subject Name:  CN=$name" | sed -n 's/.*Unique Hash: *//p' |
  while read -r hash; do certmgr -del -c Trust "$hash" >/dev/null; done
# The BTLS store names a certificate by its subject's hash, which an earlier run's shares.
rm -f "${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$dir/cert.pem").0"
cert-sync --user "$dir/cert.pem"
