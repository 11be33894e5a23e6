#!/usr/bin/env bash
# Starts the tray program on this machine: the printer stand-ins (printers.sh), a build when there
# is none, Xvfb and a system tray where there is no display, and a working folder in which
# Program Files' msedge.exe is the Edge stand-in stubs/msedge.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
"$here/printers.sh"
need=()
command -v mono >/dev/null || need+=(mono-complete)
if [ -z "${DISPLAY:-}" ]; then
    command -v Xvfb >/dev/null || need+=(xvfb)
    command -v trayer >/dev/null || need+=(trayer)
fi
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi
[ -f "$root/bin/Debug/net48/VelreLin.exe" ] || dotnet build "$root/VelreLin.csproj"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if ! pgrep -f "Xvfb :99" >/dev/null; then
        Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
        sleep 1
    fi
    pgrep -x trayer >/dev/null || trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
fi

# Mono keeps named mutexes within one process, so Program.Main's single-instance check can't see
# another process here: this lock, held by the running program, stands in for it.
exec 9>"$here/out/VelreLin.lock"
flock -n 9 || { echo "start.sh: VelreLin is already running in the system tray" >&2; exit 1; }

run="$here/out/run"
mkdir -p "$run/Microsoft/Edge/Application"
ln -sf "$here/msedge" "$run/Microsoft/Edge/Application/msedge.exe"
ln -sf "$here/msedge" "$run/Microsoft\\Edge\\Application\\msedge.exe"
cd "$run"
LD_LIBRARY_PATH="$here/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono "$root/bin/Debug/net48/VelreLin.exe"
