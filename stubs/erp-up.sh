#!/usr/bin/env bash
# Points https://erp.tradedesk.example at this machine and starts the ERP stand-in (erp_server.py) there. Run as root.
# Once: a self-signed certificate for the name, trusted by the system and, through ca-certificates-mono, by Mono.
# Each run: the name mapped to 127.0.0.1 in /etc/hosts and the server restarted in the background on port 443.
# Usage: bash stubs/erp-up.sh [FEED_DIR]. Without a folder it writes a feed from the built installer: release.json
# with its version and hash, and release.sig, which no key signs here, so the client refuses it.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/erp-stand-in
mkdir -p $state
if [ ! -f $state/erp.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=erp.tradedesk.example \
        -addext subjectAltName=DNS:erp.tradedesk.example -keyout $state/erp.key -out $state/erp.crt 2>/dev/null
    cp $state/erp.crt /usr/local/share/ca-certificates/erp.tradedesk.example.crt
    update-ca-certificates >/dev/null
fi
grep -q ' erp.tradedesk.example$' /etc/hosts || echo '127.0.0.1 erp.tradedesk.example' >> /etc/hosts
feed=$1
if [ -z "$feed" ]; then
    feed=$state/feed
    mkdir -p $feed
    cp "$here/../LorlavanSetup/bin/Debug/net48/LorlavanSetup.exe" $feed/
    echo "{\"version\": \"2.0.1\", \"sha256\": \"$(sha256sum $feed/LorlavanSetup.exe | cut -c1-64)\"}" > $feed/release.json
    openssl rand 384 > $feed/release.sig
fi
pkill -f erp_server.py || true
nohup python3 "$here/erp_server.py" "$feed" $state/erp.crt $state/erp.key > $state/server.log 2>&1 &
for i in $(seq 50); do curl -sf -o /dev/null https://erp.tradedesk.example/ && exit 0; sleep 0.2; done
cat $state/server.log; exit 1
