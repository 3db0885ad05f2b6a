#!/usr/bin/env bash
# STAND-INS for SQL Server and its Windows sign-in, which can't be had on these machines.
# Runs any command beside them:
#   - a throwaway Kerberos realm (Debian's MIT packages) in a temp folder, with a ticket for the
#     current user and a service principal MSSQLSvc/localhost:PORT for each instance;
#   - a self-signed TLS certificate for localhost, trusted through SSL_CERT_FILE;
#   - three SqlServerStandIn instances on loopback: the current one (stubs/instances/current.json)
#     on port 1433, the older one (stubs/instances/older.json) on port 14332, and one whose
#     version query returns no row (stubs/instances/noversion.json) on port 14333.
# The command runs with KRB5_CONFIG, KRB5CCNAME and SSL_CERT_FILE set; then everything started
# here is stopped by its process id, and the script exits with the command's status.
# Usage: bash stubs/with-standin.sh COMMAND [ARGS...]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
realm=STANDIN.TEST
kdc_port="${STANDIN_KDC_PORT:-18088}"
ports=(1433 14332 14333)
instances=(current older noversion)

if ! command -v krb5kdc >/dev/null || ! command -v kadmin.local >/dev/null || ! command -v kinit >/dev/null; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q >/dev/null
    apt-get install -y -q krb5-kdc krb5-admin-server krb5-user >/dev/null
fi

work="$(mktemp -d)"
pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null || true; done
    rm -rf "$work"
}
trap cleanup EXIT

# The stand-in SQL Server, built before anything else changes the environment.
dotnet build "$here/SqlServerStandIn" -nologo -v q >/dev/null
standin="$here/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll"

# The throwaway realm, its KDC on a loopback port.
export KRB5_CONFIG="$work/krb5.conf" KRB5_KDC_PROFILE="$work/kdc.conf" KRB5CCNAME="FILE:$work/cc"
cat > "$KRB5_CONFIG" <<EOF
[libdefaults]
    default_realm = $realm
    dns_canonicalize_hostname = false
    rdns = false
    dns_lookup_kdc = false
    dns_lookup_realm = false
[realms]
    $realm = {
        kdc = 127.0.0.1:$kdc_port
    }
EOF
cat > "$KRB5_KDC_PROFILE" <<EOF
[kdcdefaults]
    kdc_ports = $kdc_port
    kdc_tcp_ports = $kdc_port
[realms]
    $realm = {
        database_name = $work/principal
        key_stash_file = $work/stash
        acl_file = $work/kadm5.acl
    }
[logging]
    kdc = FILE:$work/kdc.log
EOF
password="$(openssl rand -hex 16)"
kdb5_util create -s -P "$password" -r "$realm" >/dev/null 2>&1
kadmin.local -q "addprinc -pw $password $(whoami)" >/dev/null 2>&1
for port in "${ports[@]}"; do
    kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$port" >/dev/null 2>&1
done
krb5kdc -n -P "$work/kdc.pid" > "$work/kdc.out" 2>&1 &
pids+=($!)
for try in $(seq 50); do
    echo "$password" | kinit "$(whoami)" >/dev/null 2>&1 && break
    [ "$try" -lt 50 ] || { echo "with-standin: kinit failed" >&2; exit 1; }
    sleep 0.2
done

# A self-signed certificate for localhost, trusted beside the system's own authorities.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$work/key.pem" -out "$work/cert.pem" >/dev/null 2>&1
cat /etc/ssl/certs/ca-certificates.crt "$work/cert.pem" > "$work/trust.pem" 2>/dev/null || cp "$work/cert.pem" "$work/trust.pem"
export SSL_CERT_FILE="$work/trust.pem"

# All instances, each waited for until it accepts connections.
for i in "${!ports[@]}"; do
    dotnet "$standin" "${ports[$i]}" "$here/instances/${instances[$i]}.json" "$work/cert.pem" "$work/key.pem" > "$work/standin-${ports[$i]}.log" 2>&1 &
    pids+=($!)
done
for port in "${ports[@]}"; do
    for try in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        [ "$try" -lt 100 ] || { echo "with-standin: no stand-in on port $port" >&2; cat "$work"/standin-*.log >&2; exit 1; }
        sleep 0.2
    done
done

set +e
"$@"
status=$?
exit "$status"
