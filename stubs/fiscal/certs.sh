#!/bin/sh
# Test certificates for the fiscal-service stand-in (made here at run time, never committed):
# the POS certificate "FISKAL 1" (OIB 12345678903) with its key, put into the user's Mono "My"
# store where TCPServer looks it up by AppSettings.PrivateCertName, the service certificate that
# signs the stand-in's answers, www/fiskalcis.zip (fiskalcis.cer + fiskalcistest.cer) for the
# start-time download, and FiscalService.exe built from FiscalService.cs.
# Usage: certs.sh [dir]   (dir defaults to $FISKAL_DIR or ~/.cache/tcpserver-fiscal; prints dir)
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
D=${1:-${FISKAL_DIR:-$HOME/.cache/tcpserver-fiscal}}
PW=test
mkdir -p "$D/www"
cd "$D"
if [ ! -f pos.pfx ] || ! certmgr -list -c My 2>/dev/null | grep -q "O=TCPServer test HR12345678903"; then
  # A new POS key replaces the one in the store.
  for h in $(certmgr -list -c My 2>/dev/null | awk '/Subject Name:.*O=TCPServer test/{m=1} m&&/Unique Hash:/{print $3; m=0}'); do
    certmgr -del -c My "$h" >/dev/null
  done
  P3="-keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout pos.key -out pos.crt \
    -subj "/C=HR/O=TCPServer test HR12345678903/CN=FISKAL 1" 2>/dev/null
  openssl pkcs12 -export -inkey pos.key -in pos.crt -out pos.pfx -passout pass:$PW $P3
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout service.key -out service.crt \
    -subj "/C=HR/O=Fiscal service stand-in/CN=fiskalcistest" 2>/dev/null
  openssl pkcs12 -export -inkey service.key -in service.crt -out service.pfx -passout pass:$PW $P3
  openssl x509 -in service.crt -outform DER -out fiskalcistest.cer
  cp fiskalcistest.cer fiskalcis.cer
  rm -f www/fiskalcis.zip
  python3 -m zipfile -c www/fiskalcis.zip fiskalcis.cer fiskalcistest.cer
  certmgr -add -c -p $PW My pos.pfx >/dev/null
fi
if [ ! -f FiscalService.exe ] || [ "$HERE/FiscalService.cs" -nt FiscalService.exe ]; then
  mcs -nologo -r:System.Security.dll -r:System.Xml.dll -out:FiscalService.exe "$HERE/FiscalService.cs"
fi
echo "$D"
