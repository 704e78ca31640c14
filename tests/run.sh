#!/usr/bin/env bash
# The test command. Starts two local mosquitto brokers with TLS on port 8883 under the host names
# the clients use (broker.emqx.io on 127.0.0.2, broker.hivemq.com on 127.0.0.3, through /etc/hosts),
# with a throwaway CA that only this run trusts, runs the tests, then stops the brokers it started.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
pids=()

set_hosts() {
    # Rewrites in place (no rename), so it also works where /etc/hosts is a mount.
    grep -v '# tordato-test$' /etc/hosts > "$work/hosts" || true
    printf '%s' "$1" >> "$work/hosts"
    cat "$work/hosts" > /etc/hosts
}

cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; done
    set_hosts ""
    rm -rf "$work"
}
trap cleanup EXIT

if ! command -v mosquitto >/dev/null || ! command -v openssl >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mosquitto openssl >/dev/null
fi

cd "$work"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=TordaTo test CA" \
    -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=broker.emqx.io" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:broker.emqx.io,DNS:broker.hivemq.com\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 \
    -extfile server.ext -out server.crt 2>/dev/null

for broker in "127.0.0.2 emqx" "127.0.0.3 hivemq"; do
    set -- $broker
    cat > "$2.conf" <<CONF
user $(id -un)
persistence false
log_dest file $work/$2.log
allow_anonymous true
listener 8883 $1
certfile $work/server.crt
keyfile $work/server.key
CONF
    mosquitto -c "$2.conf" 2>>"$work/$2.log" &
    pids+=($!)
done
for address in 127.0.0.2 127.0.0.3; do
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/$address/8883") 2>/dev/null && break
        sleep 0.2
    done
done
set_hosts $'127.0.0.2 broker.emqx.io # tordato-test\n127.0.0.3 broker.hivemq.com # tordato-test\n'

cat /etc/ssl/certs/ca-certificates.crt ca.crt > bundle.crt 2>/dev/null || cp ca.crt bundle.crt
export SSL_CERT_FILE="$work/bundle.crt"

cd "$root"
status=0
dotnet test TordaTo.slnx 2>&1 | tee "$work/test.log" || status=$?
# One plain closing line with the counts.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/tests: \2 passed, \1 failed/p' "$work/test.log" | tail -1
exit $status
