#!/usr/bin/env bash
# Starts the TCPServer tray program under Mono (MONO_IOMAP=all): builds it if needed, brings up
# the stand-ins from stubs/ that it needs, seeds the data folder and the Mono registry, and runs
# TCPServer.exe. Without a DISPLAY it starts its own Xvfb with a tray (trayer) for the icon.
# Settings (environment): ZENTEMEX_DIR (data folder, default ~/ZENTEMEX), TCP_PORT (7026),
# TARGETLINK (fiscal service link), BUILD_ROOT (build output, default /tmp/cloudpos-build).
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
export BUILD_ROOT=${BUILD_ROOT:-/tmp/cloudpos-build}
export MONO_IOMAP=all
export ZENTEMEX_DIR=${ZENTEMEX_DIR:-$HOME/ZENTEMEX}
TCP_PORT=${TCP_PORT:-7026}
BIN=$BUILD_ROOT/bin/TCPServer/Debug/net48

dotnet build "$ROOT/src/TCPServer/TCPServer.csproj" -nologo -v q

PIDS=()
cleanup() { for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT

if [ -z "${DISPLAY:-}" ]; then
  n=90; while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 & PIDS+=($!)
  export DISPLAY=:$n
  sleep 1
  trayer --edge top --align right --widthtype pixel --width 120 --height 24 --transparent false >/dev/null 2>&1 & PIDS+=($!)
  echo "TCPServer display: $DISPLAY"
fi

# Data folder: settings.json with manual settings on TCP_PORT (an existing file is kept).
mkdir -p "$ZENTEMEX_DIR/TCP/log"
if [ ! -f "$ZENTEMEX_DIR/TCP/settings.json" ]; then
  echo "{\"Ip\":0,\"Port\":$TCP_PORT,\"Timeout\":1,\"ManualSettings\":true,\"Printers\":[null,null,null,null,null,null,null]}" \
    > "$ZENTEMEX_DIR/TCP/settings.json"
fi

# ---- stand-ins from stubs/ (one block each) ----
# printing (winspool/CUPS stand-in):
"$ROOT/stubs/winspool/setup.sh" "$BIN" "$ZENTEMEX_DIR/TCP/settings.json"
# fiscal service stand-in; start.sh writes the registry's fiscal links (TARGETLINK, when set):
"$ROOT/stubs/fiscal/start.sh" "$BIN/TCPServer.exe"; trap 'cleanup; pgrep -f TCPServer.exe >/dev/null || "$ROOT/stubs/fiscal/start.sh" stop' EXIT
# ---- end of stand-ins ----

# Mono registry (~/.mono/registry): the fixed listener address 127.0.0.1; values already set
# (for example through the settings dialog) are kept.
csharp -e "var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"SOFTWARE\\RI.POS_MAT\\xprog\\Form\");
if (k.GetValue(\"FixIPAdrress\") == null) { k.SetValue(\"FixIPAdrress\", \"127.0.0.1\"); k.SetValue(\"sbFixIP\", \"1\"); }
k.Close();"

cd "$BIN"
mono TCPServer.exe || true
# "Ponovno pokretanje" starts a new instance 2 s after this one ends: keep the display while it runs.
sleep 3
while pgrep -f "mono $BIN/TCPServer.exe" >/dev/null; do sleep 2; done
