#!/bin/sh
# Stand-in for the AndeSight toolchain folder's cygwin-andes.bat: on Windows it opens the Cygwin
# shell with the toolchain on PATH; in a bash session with stubs/toolchain/bin on PATH there is
# nothing left to do.
echo "Andes toolchain stand-in shell ($(dirname "$(readlink -f "$0")"))"
