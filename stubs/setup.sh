#!/usr/bin/env bash
# Prepares this machine for the stand-ins (run as root; idempotent; non-interactive).
#
# - Installs openssl, libnss3-tools, ca-certificates, curl, python3 and Debian's chromium (+ a font).
# - Makes a local CA and one server certificate for localhost, 127.0.0.1 and the fixed host names the
#   product code uses (the two SAT portals and the template host), kept in $STANDIN_DIR and reused on
#   later runs while valid:
#     ca.crt / ca.key          the local CA
#     server.crt / server.key  the server certificate
#     standin.pfx              server certificate + key (+ CA), PKCS#12 with an EMPTY password
#   The HTTPS stand-in reads its certificate path from env STANDIN_CERT
#   (default /usr/local/share/obleno-standin/standin.pfx).
# - Has the machine trust the CA: system store (/usr/local/share/ca-certificates + update-ca-certificates,
#   read by .NET and curl) and the NSS database in $HOME/.pki/nssdb (read by Chromium).
# - Maps those host names to 127.0.0.1 in /etc/hosts.
# - Links Debian's chromium at /opt/microsoft/msedge/msedge, where Playwright's "msedge" channel looks.
#   Chromium refuses to start as root without --no-sandbox; Playwright adds that flag by default
#   (ChromiumSandbox = false), so Launch/LaunchPersistentContext work as root. Direct calls must pass it.
# - Checks it all: a small HTTPS server on 127.0.0.1:443 (another port if 443 is taken) with that
#   certificate must be reached by curl (no -k) under every name, and by headless chromium.
set -euo pipefail

STANDIN_DIR=/usr/local/share/obleno-standin
CA_NAME="ObleNo stand-in CA"
HOSTS=(portalcfdi.facturaelectronica.sat.gob.mx prodretencioncontribuyente.clouda.sat.gob.mx www.vendor-assets.example)
EDGE=/opt/microsoft/msedge/msedge
NSSDB="${HOME:-/root}/.pki/nssdb"
export DEBIAN_FRONTEND=noninteractive

log() { echo "[setup] $*"; }

# 1. Packages: apt-get update once, only when something is missing.
need=()
command -v openssl >/dev/null || need+=(openssl)
command -v certutil >/dev/null || need+=(libnss3-tools)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
command -v curl >/dev/null || need+=(curl)
command -v python3 >/dev/null || need+=(python3)
[ -x /usr/bin/chromium ] || need+=(chromium)
[ -d /usr/share/fonts/truetype/liberation ] || need+=(fonts-liberation)
if [ ${#need[@]} -gt 0 ]; then
    log "installing ${need[*]}"
    apt-get update -qq
    apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi

# 2. CA and server certificate (reused while valid for 30 more days and matching the names).
mkdir -p "$STANDIN_DIR"
cd "$STANDIN_DIR"
valid() { [ -s "$1" ] && openssl x509 -in "$1" -noout -checkend 2592000 >/dev/null 2>&1; }

if ! valid ca.crt || [ ! -s ca.key ]; then
    log "making the local CA"
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout ca.key -out ca.crt -subj "/CN=$CA_NAME" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f server.crt standin.pfx
fi

san="DNS:localhost,IP:127.0.0.1"
for h in "${HOSTS[@]}"; do san="$san,DNS:$h"; done
server_ok() {
    valid server.crt && [ -s server.key ] \
        && openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 \
        && openssl x509 -in server.crt -noout -ext subjectAltName 2>/dev/null | tr -d ' \n' \
           | sed 's/IPAddress:/IP:/g' | grep -F "$san" >/dev/null
}
if ! server_ok; then
    log "making the server certificate"
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr \
        -subj "/CN=localhost" 2>/dev/null
    printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
        "extendedKeyUsage=serverAuth" "subjectAltName=$san" > server.ext
    # 397 days: Chromium rejects longer-lived server certificates.
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -set_serial "0x$(openssl rand -hex 16)" \
        -days 397 -sha256 -extfile server.ext -out server.crt 2>/dev/null
    rm -f server.csr server.ext standin.pfx
fi
if [ ! -s standin.pfx ]; then
    openssl pkcs12 -export -out standin.pfx -inkey server.key -in server.crt -certfile ca.crt \
        -name obleno-standin -passout pass:
fi
chmod 600 ca.key server.key
chmod 644 ca.crt server.crt standin.pfx

# 3. Trust: system store (.NET, curl) ...
if ! cmp -s ca.crt /usr/local/share/ca-certificates/obleno-standin-ca.crt \
    || ! openssl verify server.crt >/dev/null 2>&1; then
    log "adding the CA to the system store"
    cp ca.crt /usr/local/share/ca-certificates/obleno-standin-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
# ... and the NSS database (Chromium).
if [ ! -f "$NSSDB/cert9.db" ]; then
    mkdir -p "$NSSDB"
    certutil -d "sql:$NSSDB" -N --empty-password
fi
if ! certutil -d "sql:$NSSDB" -L -n "$CA_NAME" -a 2>/dev/null | openssl x509 -noout -fingerprint 2>/dev/null \
    | grep -F "$(openssl x509 -in ca.crt -noout -fingerprint)" >/dev/null; then
    log "adding the CA to $NSSDB"
    certutil -d "sql:$NSSDB" -D -n "$CA_NAME" 2>/dev/null || true
    certutil -d "sql:$NSSDB" -A -n "$CA_NAME" -t "C,," -i ca.crt
fi

# 4. Host names -> 127.0.0.1 (appended once; /etc/hosts may be a bind mount, so no sed -i).
missing=()
for h in "${HOSTS[@]}"; do
    awk -v h="$h" '$1 == "127.0.0.1" { for (i = 2; i <= NF && $i !~ /^#/; i++) if ($i == h) f = 1 } END { exit !f }' \
        /etc/hosts || missing+=("$h")
done
if [ ${#missing[@]} -gt 0 ]; then
    log "mapping ${missing[*]} to 127.0.0.1"
    echo "127.0.0.1 ${missing[*]} # obleno stand-ins" >> /etc/hosts
fi

# 5. Chromium where Playwright's msedge channel looks (a link; Playwright passes --no-sandbox itself).
if [ "$(readlink "$EDGE" 2>/dev/null)" != /usr/bin/chromium ]; then
    mkdir -p "$(dirname "$EDGE")"
    rm -f "$EDGE"
    ln -s /usr/bin/chromium "$EDGE"
fi

# 6. Check: HTTPS server with the certificate, reached by curl and headless chromium.
work=$(mktemp -d)
trap 'kill "${server:-}" 2>/dev/null || true; rm -rf "$work"' EXIT
echo '<html><body><p id="marker">obleno-standin-ok</p></body></html>' > "$work/index.html"
cat > "$work/serve.py" <<'EOF'
import http.server, ssl, sys, functools
root, cert, key, portfile = sys.argv[1:5]
class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args): pass
handler = functools.partial(Quiet, directory=root)
try:
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
except OSError:
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
open(portfile, "w").write(str(server.server_address[1]))
server.serve_forever()
EOF
python3 "$work/serve.py" "$work" "$STANDIN_DIR/server.crt" "$STANDIN_DIR/server.key" "$work/port" &
server=$!
for _ in $(seq 100); do [ -s "$work/port" ] && break; sleep 0.1; done
[ -s "$work/port" ] || { log "FAILED: the test HTTPS server did not start"; exit 1; }
port=$(cat "$work/port")
suffix=""; [ "$port" = 443 ] || suffix=":$port"
[ "$port" = 443 ] || log "port 443 is taken; checking on port $port"

for h in localhost 127.0.0.1 "${HOSTS[@]}"; do
    curl -fsS --max-time 10 "https://$h$suffix/" | grep obleno-standin-ok >/dev/null \
        || { log "FAILED: curl https://$h$suffix/"; exit 1; }
done
log "curl trusts the certificate for localhost, 127.0.0.1 and ${HOSTS[*]}"

for h in www.vendor-assets.example portalcfdi.facturaelectronica.sat.gob.mx; do
    timeout 60 "$EDGE" --headless --no-sandbox --disable-gpu --dump-dom "https://$h$suffix/" 2>/dev/null \
        | grep obleno-standin-ok >/dev/null || { log "FAILED: headless chromium https://$h$suffix/"; exit 1; }
done
log "headless chromium ($EDGE) trusts the certificate"
log "ready: certificate $STANDIN_DIR/standin.pfx (empty password; env STANDIN_CERT overrides the path)"
