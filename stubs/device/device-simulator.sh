#!/usr/bin/env bash
# Stand-in for the measuring device. It reads commands from a file (or typed input) and sends the
# device's lines, ending in CR LF, to a serial port (a socat pseudo-terminal pair whose one end is
# linked as a /dev/ttyUSB<n> port that mono lists) or, with --ble FILE, appends them to the file that
# the WinRT stand-in's connected BLE device notifies (ZENNORIO_BT_BLE_DATA).
#   usage: device-simulator.sh [--port /dev/ttyUSB9 | --ble FILE] [COMMAND-FILE]
#   commands, one a line:
#     1234        a pulse time in µs: "IN dd 01234 000nn", the time on one channel and the other lost
#                 (at most 30); the channels take turns
#     bat 84      a metadata line with the battery in decivolts: "F3D;BAT=84"
#     xbat 84     the same in XML form: <f3d bat="84"/>
#     sleep 0.5   wait
#     anything    sent as it is
set -eu
port=/dev/ttyUSB9
ble=""
while [ $# -gt 0 ]; do
  case "$1" in
    --port) port=$2; shift 2 ;;
    --ble) ble=$2; shift 2 ;;
    *) break ;;
  esac
done
input=${1:-/dev/stdin}

if [ -n "$ble" ]; then
  out=$ble
else
  device_end=$(mktemp -u /tmp/rd2-device.XXXXXX)
  socat pty,raw,echo=0,link="$port",mode=666 pty,raw,echo=0,link="$device_end" &
  socat_pid=$!
  trap 'kill $socat_pid 2>/dev/null; rm -f "$port" "$device_end"' EXIT
  trap 'exit 0' INT TERM
  for _ in $(seq 50); do [ -e "$device_end" ] && [ -e "$port" ] && break; sleep 0.1; done
  echo "device on $port" >&2
  out=$device_end
fi

exec 3>>"$out"
count=0
while IFS= read -r line || [ -n "$line" ]; do
  case "$line" in
    ''|'#'*) ;;
    sleep\ *) sleep "${line#sleep }" ;;
    xbat\ *) printf '<f3d bat="%s"/>\r\n' "${line#xbat }" >&3 ;;
    bat\ *) printf 'F3D;BAT=%s\r\n' "${line#bat }" >&3 ;;
    *[!0-9]*) printf '%s\r\n' "$line" >&3 ;;
    *)
      lost=$((RANDOM % 31))
      if [ $((count % 2)) -eq 0 ]; then
        printf 'IN %02d %05d %05d\r\n' $((count % 100)) "$line" "$lost" >&3
      else
        printf 'IN %02d %05d %05d\r\n' $((count % 100)) "$lost" "$line" >&3
      fi
      count=$((count + 1)) ;;
  esac
done
# keep the port open after the input ends, until stopped
[ -n "$ble" ] || wait "$socat_pid"
