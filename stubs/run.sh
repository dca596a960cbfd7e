#!/usr/bin/env bash
# Runs a command beside the stand-ins: the cloud service stand-in (cloud.js) and blob storage (Azurite, blob service
# only, on 127.0.0.1:10000, which the connection string UseDevelopmentStorage=true names). Installs their npm packages
# from the lock file, makes the TLS certificate for the stand-in's AMQP side when missing, and runs the command with
# SSL_CERT_FILE set to it so that .NET trusts it. Both stand-ins are stopped again when the command ends.
# Usage: bash stubs/run.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export STUB_CERT_DIR="${STUB_CERT_DIR:-$here/.cert}"
[ -d "$here/node_modules" ] || npm ci --prefix "$here" --no-audit --no-fund --loglevel=error >&2
if [ ! -f "$STUB_CERT_DIR/cert.pem" ]; then
  mkdir -p "$STUB_CERT_DIR"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$STUB_CERT_DIR/key.pem" -out "$STUB_CERT_DIR/cert.pem" 2>/dev/null
fi
data=$(mktemp -d)
pids=()
stop() {
  kill "${pids[@]}" 2>/dev/null || true
  wait "${pids[@]}" 2>/dev/null || true
  rm -rf "$data"
}
trap stop EXIT
node "$here/cloud.js" & pids+=($!)
"$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$data" --silent --disableTelemetry >/dev/null & pids+=($!)
ports=("$(node -e 'console.log(new URL(require(process.argv[1]).CloudServicesLoginUrlString).port)' "$here/../src/branding.json")"
  "${STUB_AMQP_PORT:-5671}" 10000)
for port in "${ports[@]}"; do
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
  done
done
SSL_CERT_FILE="$STUB_CERT_DIR/cert.pem" "$@"
