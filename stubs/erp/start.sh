#!/usr/bin/env bash
# Starts the ERP stand-in on https://localhost:${1:-5443}. Makes a self-signed certificate for
# localhost on first start and has this machine (and Mono) trust it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-5443}
cert=$here/.cert
if [ ! -f "$cert/localhost.pem" ]; then
  dpkg -s ca-certificates-mono >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ca-certificates-mono; }
  mkdir -p "$cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$cert/localhost.key" -out "$cert/localhost.pem" 2>/dev/null
  cp "$cert/localhost.pem" /usr/local/share/ca-certificates/warehouse-erp-standin.crt
  update-ca-certificates >/dev/null
fi
dotnet build "$here/Erp.csproj" -nologo -v q >/dev/null
exec dotnet "$here/bin/Debug/net10.0/ErpStandIn.dll" "$port" "$cert/localhost.pem" "$cert/localhost.key"
