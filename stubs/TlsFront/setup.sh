#!/usr/bin/env bash
# Machine settings (no stand-in of its own) that point the outside web services whose addresses are
# in the code at the replacements in stubs/, on this machine only:
# - the host names below resolve to 127.0.0.1 (/etc/hosts);
# - a local certificate authority, made here once, that the system and Mono trust
#   (ca-certificates-mono: update-ca-certificates runs cert-sync);
# - a TLS front (nginx) on 127.0.0.1:443 for those names, passing each request on by plain HTTP, with
#   the name in X-Forwarded-Host, to the replacement that serves the name.
# Run as root: bash stubs/TlsFront/setup.sh   (again at any time: it makes what is missing and restarts the front)
set -euo pipefail
APIS=${FISCALIO_CHANNELAPIS_PORT:-18701}   # stubs/ChannelApis: Omie, Bling, Mercado Livre, Questor
GRAPH=${FISCALIO_GRAPHDRIVE_PORT:-18702}   # stubs/GraphDrive: the cloud drive (Microsoft Graph)
declare -A HOSTS=([app.omie.com.br]=$APIS [api.bling.com.br]=$APIS [www.bling.com.br]=$APIS
  [api.mercadolibre.com]=$APIS [syn.questor.com.br]=$APIS [graph.microsoft.com]=$GRAPH)
DIR=/etc/fiscalio-test/tls
export DEBIAN_FRONTEND=noninteractive
command -v nginx >/dev/null && [ -x /etc/ca-certificates/update.d/mono-keystore ] \
  || apt-get install -y -qq nginx ca-certificates ca-certificates-mono openssl >/dev/null
mkdir -p "$DIR"
for h in "${!HOSTS[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]].*[[:space:]]$h([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
if [ ! -f "$DIR/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=fiscal.io test CA" \
    -keyout "$DIR/ca.key" -out "$DIR/ca.crt" 2>/dev/null
  cp "$DIR/ca.crt" /usr/local/share/ca-certificates/fiscalio-test-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
SAN=$(printf 'DNS:%s,' "${!HOSTS[@]}"); SAN=${SAN%,}
if [ ! -f "$DIR/front.crt" ] || [ "$(cat "$DIR/front.san" 2>/dev/null)" != "$SAN" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=fiscal.io test front" -keyout "$DIR/front.key" -out "$DIR/front.csr" 2>/dev/null
  openssl x509 -req -in "$DIR/front.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$SAN") -out "$DIR/front.crt" 2>/dev/null
  echo "$SAN" > "$DIR/front.san"
fi
{
  echo "pid $DIR/nginx.pid; error_log $DIR/error.log; events {}"
  echo "http { access_log $DIR/access.log; client_max_body_size 200m; proxy_buffering off; map \$host \$backend {"
  for h in "${!HOSTS[@]}"; do echo "  $h 127.0.0.1:${HOSTS[$h]};"; done
  echo "} server { listen 127.0.0.1:443 ssl; ssl_certificate $DIR/front.crt; ssl_certificate_key $DIR/front.key;"
  echo "  location / { proxy_pass http://\$backend; proxy_set_header X-Forwarded-Host \$host; proxy_http_version 1.1; } } }"
} > "$DIR/nginx.conf"
[ -f "$DIR/nginx.pid" ] && kill "$(cat "$DIR/nginx.pid")" 2>/dev/null && sleep 1 || true
nginx -c "$DIR/nginx.conf"
