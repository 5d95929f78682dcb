#!/bin/sh
# Windows-spooler stand-in for TCPServer under Mono (run as root):
#   stubs/winspool/setup.sh LIBDIR [SETTINGS_JSON|PRINTER_NAME]...
# builds LIBDIR/libwinspool.Drv.so (Mono loads it for DllImport "winspool.Drv" from the directory
# of TCPServer.exe), installs the "capture" CUPS backend, starts cupsd when it is not running and
# creates a raw CUPS queue for every printer name given or found in settings.json (szNaziv).
# Each job of queue NAME lands in $TCPSERVER_PRN_DIR/NAME/<job id>.prn (default /tmp/tcpserver-prn).
set -e
here=$(cd "$(dirname "$0")" && pwd)
libdir=$1; shift
prndir=${TCPSERVER_PRN_DIR:-/tmp/tcpserver-prn}

mkdir -p "$libdir"
if [ ! -f "$libdir/libwinspool.Drv.so" ] || [ "$here/winspool.c" -nt "$libdir/libwinspool.Drv.so" ]; then
  gcc -shared -fPIC -o "$libdir/libwinspool.Drv.so" "$here/winspool.c" -lcups
fi

if ! cmp -s "$here/capture" /usr/lib/cups/backend/capture; then
  install -m 0700 "$here/capture" /usr/lib/cups/backend/capture
fi
if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
  cupsd
  i=0; while ! lpstat -r 2>/dev/null | grep -q "is running" && [ $i -lt 50 ]; do sleep 0.1; i=$((i+1)); done
fi

names() {
  for a in "$@"; do
    case "$a" in
      *.json) [ ! -f "$a" ] || grep -o '"szNaziv":"[^"]*"' "$a" | sed 's/^"szNaziv":"//; s/"$//' ;;
      *) echo "$a" ;;
    esac
  done
}
names "$@" | sort -u | while IFS= read -r n; do
  [ -n "$n" ] || continue
  case "$n" in
    *[[:space:]/\\\'\"#]*) echo "setup.sh: no CUPS queue can be named '$n'" >&2; continue ;;
  esac
  if ! lpstat -v "$n" 2>/dev/null | grep -q "capture:$prndir/$n\$"; then
    lpadmin -p "$n" -E -v "capture:$prndir/$n" -m raw 2>/dev/null || echo "setup.sh: no CUPS queue for '$n'" >&2
  fi
done
