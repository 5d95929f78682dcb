#!/bin/sh
# Starts the fiscal-service stand-in (FiscalService.exe, port $FISKAL_PORT, default 8449) and a
# local HTTP server for fiskalcis.zip (python3 -m http.server, port $FISKAL_HTTP_PORT, default 8450),
# both on 127.0.0.1, after certs.sh, and points TCPServer at them through its registry values
# Form\Targetlink (when absent; $TARGETLINK, when set, replaces it), Form\URLTxt (when absent)
# and, given the TCPServer.exe path, PUSOAP\VER.01\PrivateCerName
# (stored through the program's own AppUtilities encoding). A fiskalcistest.cer left beside the exe
# from older test keys is removed, so the start downloads the current one.
# Usage: start.sh [TCPServer.exe]     start.sh stop
HERE=$(cd "$(dirname "$0")" && pwd)
D=$("$HERE/certs.sh") || exit 1
if [ "$1" = stop ]; then
  for p in fiscal http; do [ -f "$D/$p.pid" ] && kill "$(cat "$D/$p.pid")" 2>/dev/null; rm -f "$D/$p.pid"; done
  exit 0
fi
PORT=${FISKAL_PORT:-8449}
HPORT=${FISKAL_HTTP_PORT:-8450}
if ! { [ -f "$D/fiscal.pid" ] && kill -0 "$(cat "$D/fiscal.pid")" 2>/dev/null; }; then
  (cd "$D" && exec mono FiscalService.exe "$PORT" pos.pfx service.pfx test >>fiscal.log 2>&1) &
  echo $! >"$D/fiscal.pid"
fi
if ! { [ -f "$D/http.pid" ] && kill -0 "$(cat "$D/http.pid")" 2>/dev/null; }; then
  (cd "$D/www" && exec python3 -m http.server "$HPORT" --bind 127.0.0.1 >>../http.log 2>&1) &
  echo $! >"$D/http.pid"
fi
for i in 1 2 3 4 5 6 7 8 9 10; do
  python3 -c "import socket; socket.create_connection(('127.0.0.1', $PORT), 1)" 2>/dev/null && break
  sleep 0.5
done
csharp -e "var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"SOFTWARE\\RI.POS_MAT\\xprog\\Form\");
if (k.GetValue(\"Targetlink\") == null || \"${TARGETLINK:-}\" != \"\") k.SetValue(\"Targetlink\", \"${TARGETLINK:-http://127.0.0.1:$PORT/FiskalizacijaServiceTest}\");
if (k.GetValue(\"URLTxt\") == null) k.SetValue(\"URLTxt\", \"http://127.0.0.1:$HPORT/\");
k.Close();"
if [ -n "$1" ]; then
  csharp -r:"$1" -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\MIVAREL\PUSOAP\VER.01","PrivateCerName",TCPServer.AppUtilities.EncodeTo(TCPServer.AppUtilities.StrToHex("FISKAL 1")));'
  C="$(dirname "$1")/fiskalcistest.cer"
  [ -f "$C" ] && ! cmp -s "$C" "$D/fiskalcistest.cer" && rm -f "$C"
fi
exit 0
