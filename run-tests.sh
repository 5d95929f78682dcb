#!/usr/bin/env bash
# Builds and runs all tests: every test project under tests/, each by `dotnet test` under Xvfb with
# MONO_IOMAP=all. Each project runs on its own, so one that does not build does not keep the others
# from running; the exit code is non-zero when any project fails. Ends with the totals.
cd "$(dirname "$0")"
export MONO_IOMAP=all
out=$(mktemp)
rc=0
for p in tests/*/*.csproj; do
  echo "== $p"
  xvfb-run -a dotnet test "$p" -nologo 2>&1 | tee -a "$out"
  [ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
done
awk -F'[:,]' '/(Passed|Failed)! +- Failed:/ { f += $2; p += $4 } END { printf "%d passed, %d failed\n", p, f }' "$out"
rm -f "$out"
exit $rc
