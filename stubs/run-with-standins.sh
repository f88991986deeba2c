#!/usr/bin/env bash
# Starts Root Detector 2 with its stand-ins (see README): the server stand-in on 127.0.0.1, the device
# simulator on a serial port (/dev/ttyUSB9) and as a BLE device, the WinRT Bluetooth variables, and a null
# sound device. Without a display it runs under Xvfb. Arguments are handed to the program (e.g. a .rdm file).
# Send the device's data by appending commands (see stubs/device/device-simulator.sh) to
#   $RD2_STANDINS/serial-commands   (serial port)      $RD2_STANDINS/ble-commands   (BLE device)
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
export RD2_STANDINS=${RD2_STANDINS:-/tmp/rd2-standins}
mkdir -p "$RD2_STANDINS"
cd "$root"

dotnet build rootdetector2/rootdetector2.csproj -nologo -v q >/dev/null
dotnet build stubs/Server/ZennorioServer.csproj -nologo -v q >/dev/null
gcc -shared -fPIC -O2 -o stubs/device/libptyshim.so stubs/device/ptyshim.c -ldl
printf '</usr/share/alsa/alsa.conf>\npcm.!default { type null }\n' > "$RD2_STANDINS/asound-null.conf"

trap 'pkill -P $$ 2>/dev/null || true' EXIT

server_port=${RD2_SERVER_PORT:-8765}
mono stubs/Server/bin/Debug/net48/ZennorioServer.exe --port "$server_port" --uploads "$RD2_STANDINS/uploads" \
  --files "${RD2_SERVER_FILES:-$root/stubs/Server/www}" > "$RD2_STANDINS/server.log" 2>&1 &
export ZENNORIO_SERVER_URL=http://127.0.0.1:$server_port

export ZENNORIO_BT_RADIO=${ZENNORIO_BT_RADIO-hci0}
export ZENNORIO_BT_BLE_DEVICES=${ZENNORIO_BT_BLE_DEVICES-C0:FF:EE:00:00:01=Root Detector BLE}
export ZENNORIO_BT_CLASSIC_DEVICES=${ZENNORIO_BT_CLASSIC_DEVICES-}
export ZENNORIO_BT_BLE_DATA=$RD2_STANDINS/ble-data.txt
: > "$ZENNORIO_BT_BLE_DATA"

for kind in serial ble; do : > "$RD2_STANDINS/$kind-commands"; done
tail -n0 -F "$RD2_STANDINS/serial-commands" 2>/dev/null | stubs/device/device-simulator.sh --port /dev/ttyUSB9 > "$RD2_STANDINS/serial.log" 2>&1 &
tail -n0 -F "$RD2_STANDINS/ble-commands" 2>/dev/null | stubs/device/device-simulator.sh --ble "$ZENNORIO_BT_BLE_DATA" > "$RD2_STANDINS/ble.log" 2>&1 &
sleep 1

run=(env ALSA_CONFIG_PATH="$RD2_STANDINS/asound-null.conf" LD_PRELOAD="$root/stubs/device/libptyshim.so"
     mono rootdetector2/bin/Debug/net48/rootdetector2.exe "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a -s "-screen 0 1280x800x24" "${run[@]}"; fi
