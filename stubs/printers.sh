#!/usr/bin/env bash
# Stand-ins for the Windows spooler and the thermal printers on a machine without Windows:
# CUPS queues "Cashier" and "KOT", each sending to a socat listener on 127.0.0.1 that appends
# every job to stubs/out/NAME.prn, and stubs/out/winspool.drv (stubs/winspool.c) handing
# RawPrinterHelper's documents to CUPS. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
mkdir -p "$out"

need=()
for cmd in cupsd:cups socat:socat gcc:gcc; do
    command -v "${cmd%%:*}" >/dev/null 2>&1 || need+=("${cmd#*:}")
done
[ -f /usr/include/cups/cups.h ] || need+=(libcups2-dev)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

if [ ! -f "$out/winspool.drv" ] || [ "$here/winspool.c" -nt "$out/winspool.drv" ]; then
    gcc -shared -fPIC -Wno-deprecated-declarations -o "$out/winspool.drv" "$here/winspool.c" -lcups
fi

pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done

port=9100
for name in Cashier KOT; do
    if ! pgrep -f "OPEN:$out/$name.prn," >/dev/null; then
        pkill -f "TCP-LISTEN:$port," || true
        setsid socat -u "TCP-LISTEN:$port,bind=127.0.0.1,reuseaddr,fork" "OPEN:$out/$name.prn,creat,append" </dev/null >/dev/null 2>&1 &
    fi
    lpadmin -p "$name" -E -v "socket://127.0.0.1:$port"
    port=$((port + 1))
done

for i in $(seq 50); do
    lpstat -a Cashier 2>/dev/null | grep -q "accepting requests" && lpstat -a KOT 2>/dev/null | grep -q "accepting requests" && exit 0
    sleep 0.2
done
echo "printers.sh: the CUPS queues do not accept jobs" >&2
exit 1
