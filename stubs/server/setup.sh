#!/bin/bash
# Stand-in for the maker's servers, setup (run as root, idempotent): the hosts the program
# names resolve to 127.0.0.1, a self-signed CA (trusted system-wide and by Mono) signs the
# server certificate, then server.py runs in the background on 127.0.0.1:443.
# Usage: stubs/server/setup.sh [DATA_DIR]   (default stubs/server/data)
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=$(cd "${1:-$here/data}" && pwd)
hosts="api.example audio.example local.cashier.example"
cert=$here/.cert
run=$here/.run

need=""
command -v openssl >/dev/null || need="$need openssl"
command -v espeak-ng >/dev/null || need="$need espeak-ng"
command -v lame >/dev/null || need="$need lame"
command -v cert-sync >/dev/null || need="$need ca-certificates-mono"
command -v curl >/dev/null || need="$need curl"
if [ -n "$need" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi

for h in $hosts; do
    grep -Eq "^127\.0\.0\.1[[:space:]].*\b$h\b" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

if [ ! -f "$cert/server.crt" ]; then
    mkdir -p "$cert"
    san=$(printf 'DNS:%s,' $hosts)
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CMemberCash stand-in CA" \
        -keyout "$cert/ca.key" -out "$cert/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=api.example" \
        -keyout "$cert/server.key" -out "$cert/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "${san%,}" > "$cert/server.ext"
    openssl x509 -req -days 825 -in "$cert/server.csr" -CA "$cert/ca.crt" -CAkey "$cert/ca.key" \
        -CAcreateserial -extfile "$cert/server.ext" -out "$cert/server.crt" 2>/dev/null
fi

trusted=/usr/local/share/ca-certificates/cmembercash-stand-in-ca.crt
if ! cmp -s "$cert/ca.crt" "$trusted"; then
    cp "$cert/ca.crt" "$trusted"
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

mkdir -p "$run"
if [ -f "$run/server.pid" ] && kill -0 "$(cat "$run/server.pid")" 2>/dev/null; then
    kill "$(cat "$run/server.pid")"
    sleep 0.5
fi
setsid python3 "$here/server.py" --data "$data" >>"$run/server.log" 2>&1 < /dev/null &
echo $! > "$run/server.pid"
for i in $(seq 50); do
    if curl -s -o /dev/null https://api.example/; then
        echo "server up: https://api.example (data $data, log $run/server.log)"
        exit 0
    fi
    sleep 0.2
done
echo "server did not answer; see $run/server.log" >&2
tail -5 "$run/server.log" >&2
exit 1
