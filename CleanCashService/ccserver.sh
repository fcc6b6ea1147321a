#!/bin/bash
# Starts the service (CCServer.exe) under mono-service in the foreground, as a Unix install runs
# it; SIGTERM or Ctrl-C stops it (the service's OnStop runs).
#   CCSERVER_BIN   build output to install from (default: bin/Debug/net48 beside this script)
#   CCSERVER_HOME  install folder (default: /opt/ccserver)
# ConfigurationFilesManager reads and watches /etc/ccserver.d/CCServer.exe.config, while
# ConfigurationManager reads the file beside the exe: the latter is linked to the former, and the
# shipped config is installed there when none is there yet. A configured port that does not exist
# gets the device stand-in (stubs/device) linked at it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
bin=${CCSERVER_BIN:-$here/bin/Debug/net48}
home=${CCSERVER_HOME:-/opt/ccserver}
etc=/etc/ccserver.d

mkdir -p "$home" "$etc"
rm -f "$home/CCServer.exe.config"
cp -r "$bin"/. "$home"/
[ -e "$etc/CCServer.exe.config" ] || cp "$home/CCServer.exe.config" "$etc/CCServer.exe.config"
ln -sf "$etc/CCServer.exe.config" "$home/CCServer.exe.config"
ln -sf "$home/CCServer.exe" "$etc/CCServer.exe"
[ -e "$root/stubs/device/libttymodem.so" ] || make -s -C "$root/stubs/device"

devices=()
for port in $(grep -o '<add Port="[^"]*"' "$etc/CCServer.exe.config" | sed 's/.*Port="//; s/"$//'); do
    if [ ! -e "$port" ]; then
        python3 "$root/stubs/device/ccsp_unit.py" "$port" > /dev/null < /dev/null &
        devices+=($!)
        for _ in $(seq 50); do [ -e "$port" ] && break; sleep 0.1; done
    fi
done

cd "$home"
rm -f "$home/ccserver.lock"
LD_PRELOAD="$root/stubs/device/libttymodem.so" mono-service --no-daemon -l:"$home/ccserver.lock" CCServer.exe &
service=$!
trap 'kill -TERM $service 2>/dev/null' TERM INT
set +e
wait $service
wait $service
for pid in ${devices[@]+"${devices[@]}"}; do kill $pid 2>/dev/null; done
exit 0
