#!/usr/bin/env bash
# Sets up the stand-in for the update FTP server updates.example (ftpserver.py beside this file):
# installs Debian's pyftpdlib, maps updates.example to 127.0.0.1 in /etc/hosts, and makes a
# certificate for that name that the machine and Mono trust (update-ca-certificates runs Mono's
# cert-sync hook). The certificate is made here, not committed. Run as root; .ci/run calls it.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get install -y --no-install-recommends python3 python3-pyftpdlib python3-openssl openssl ca-certificates ca-certificates-mono
grep -q '[[:space:]]updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
dir=/etc/ixtelin-ftp-stand-in
if [ ! -f "$dir/cert.pem" ]; then
    mkdir -p "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
        -addext subjectAltName=DNS:updates.example -keyout "$dir/key.pem" -out "$dir/cert.pem"
    cp "$dir/cert.pem" /usr/local/share/ca-certificates/updates.example.crt
    update-ca-certificates
fi
