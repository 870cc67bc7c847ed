#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, installing Mono where it is missing.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete gcc
fi

# The stand-in for the Windows shell's Saved Games lookup (stubs/shell32): Mono finds it for
# shell32.dll as libshell32.so on LD_LIBRARY_PATH.
mkdir -p bin/stubs
gcc -shared -fPIC -o bin/stubs/libshell32.so stubs/shell32/shell32.c
export LD_LIBRARY_PATH="$PWD/bin/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# The code's paths use backslashes; Mono maps them.
export MONO_IOMAP=all

dotnet build JALTEVO.sln
set +e
dotnet test JALTEVO.sln --no-build 2>&1 | tee test-output.log
status=${PIPESTATUS[0]}
set -e
# One plain closing line: "N passed, N failed".
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' test-output.log | tail -n 1
rm -f test-output.log
exit "$status"
