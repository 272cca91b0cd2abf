#!/usr/bin/env bash
# Starts the stand-ins the tests and a run by hand need, as root, on a new machine too; safe to run again.
# - Frontol's Firebird 2.1.7 server: Debian's Firebird 3 on loopback (no systemd) with a Frontol-shaped
#   database of sample receipts dated relative to today in the source's timezone, behind firebird/relay.py.
# - The Pulse service and the MAX app's connection codes: PulseServer (HTTPS on loopback).
# Prints the settings as `export NAME=value` lines: eval "$(bash stubs/start.sh)"
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/var/tmp/pulse-frontol-stubs; mkdir -p "$run"
timezone=${FRONTOL_TIMEZONE:-Europe/Moscow}
relay_port=${FRONTOL_RELAY_PORT:-3051}
pulse_port=${PULSE_PORT:-5443}
database=/var/lib/firebird/3.0/data/frontol.fdb
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 1 120); do listening "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

{
if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server firebird3.0-utils
fi
conf=/etc/firebird/3.0/firebird.conf
if ! grep -q '^WireCrypt = Disabled' "$conf"; then
    echo 'WireCrypt = Disabled' >> "$conf"
    pkill -x fbguard || true; pkill -x firebird || true; sleep 1
fi
if ! listening 3050; then
    mkdir -p /run/firebird3.0 && chown firebird:firebird /run/firebird3.0
    su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
    wait_for 3050
fi
. /etc/firebird/3.0/SYSDBA.password
today=$(TZ="$timezone" date +%F)
rm -f "$database"
sed -e "s|@DATABASE@|$database|" -e "s|@PASSWORD@|$ISC_PASSWORD|" -e "s|@TODAY@|$today|g" "$here/firebird/frontol.sql" > "$run/frontol.sql"
isql-fb -q -i "$run/frontol.sql"
if ! listening "$relay_port"; then
    nohup python3 "$here/firebird/relay.py" "$relay_port" 3050 > "$run/relay.log" 2>&1 &
    wait_for "$relay_port"
fi
if ! listening "$pulse_port"; then
    dotnet build "$here/PulseServer/PulseServer.csproj" -c Release -o "$run/pulse" -nologo -v q
    nohup dotnet "$run/pulse/PulseServer.dll" --Port="$pulse_port" --Timezone="$timezone" \
        --CertificateFile="$run/pulse.pem" > "$run/pulse.log" 2>&1 &
    wait_for "$pulse_port"
fi
} >&2

cat <<VARS
export SSL_CERT_FILE=$run/pulse.pem
export PULSE_SERVER=https://localhost:$pulse_port/
export FRONTOL_DB_HOST=127.0.0.1
export FRONTOL_DB_PORT=$relay_port
export FRONTOL_DB_FB3_PORT=3050
export FRONTOL_DB_PATH=$database
export FRONTOL_DB_USER=SYSDBA
export FRONTOL_DB_PASSWORD=$ISC_PASSWORD
export FRONTOL_TIMEZONE=$timezone
VARS
