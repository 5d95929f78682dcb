#!/usr/bin/env bash
# Starts the Cloud Build Server (the m_fmServer window) under Mono (MONO_IOMAP=all): builds it if
# needed, copies it into its own folder, brings up its stand-ins (stubs/cloudbuild/up: Subversion
# repository, FTP, SMTP, the \\fileserver.example share, Setting.ini with AutoRun=1 and the
# listening address 127.0.0.1) and runs CloudBuildServer.exe there, with %ComSpec% pointing at the
# cmd.exe stand-in. Without a DISPLAY it starts its own Xvfb and prints the display it uses.
# Usage: start-cloudbuild.sh [--sub]   (--sub: a second copy with MainServer.ini, started as a
# sub-server of the main server on this machine)
# Settings (environment): CBS_DIR (the program's folder, default ~/CloudBuildServer), CBS_SUB_DIR
# (the sub-server's folder, default ~/CloudBuildServer_Sub1), CBS_PORT (client port, 9987),
# CBS_STATE (stand-in state, /tmp/cbs-env), BUILD_ROOT (build output, /tmp/cloudpos-build).
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
export BUILD_ROOT=${BUILD_ROOT:-/tmp/cloudpos-build}
export MONO_IOMAP=all
export ComSpec=$ROOT/stubs/cloudbuild/cmd
[ -d "$ROOT/stubs/toolchain/bin" ] && export PATH=$ROOT/stubs/toolchain/bin:$PATH
BIN=$BUILD_ROOT/bin/CloudBuildServer/Debug/net48
APP=${CBS_DIR:-$HOME/CloudBuildServer}

dotnet build "$ROOT/src/CloudBuildServer/CloudBuildServer.csproj" -nologo -v q
RUN=$APP
if [ "${1:-}" = --sub ]; then
  export CBS_SUB=${CBS_SUB_DIR:-$HOME/CloudBuildServer_Sub1}
  RUN=$CBS_SUB
fi
mkdir -p "$RUN"
cp -ru "$BIN"/. "$RUN"/
"$ROOT/stubs/cloudbuild/up" "$APP"

PIDS=()
cleanup() { for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT
if [ -z "${DISPLAY:-}" ]; then
  n=90; while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & PIDS+=($!)
  export DISPLAY=:$n
  sleep 1
  echo "Cloud Build Server display: $DISPLAY"
fi

cd "$RUN"
mono CloudBuildServer.exe
