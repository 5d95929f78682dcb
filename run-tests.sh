#!/usr/bin/env bash
# Builds and runs all tests: every test project under tests/, each by `dotnet test` under Xvfb with
# MONO_IOMAP=all. Each project runs on its own, so one that does not build does not keep the others
# from running; the exit code is non-zero when any project fails.
cd "$(dirname "$0")"
export MONO_IOMAP=all
rc=0
for p in tests/*/*.csproj; do
  echo "== $p"
  xvfb-run -a dotnet test "$p" -nologo || rc=1
done
exit $rc
