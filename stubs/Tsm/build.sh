#!/bin/bash
# Builds the TSM client library stand-in (tsmapi.c) with gcc into libtsmapi64.so, which Mono loads for
# tsmapi64.dll from LD_LIBRARY_PATH, when the source is newer than the library; prints the library's folder.
#   SQLSAFE_BUILD_ROOT  when set, the library goes to $SQLSAFE_BUILD_ROOT/Tsm/bin, else to stubs/Tsm/bin
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
OUT=$HERE/bin
[ -n "$SQLSAFE_BUILD_ROOT" ] && OUT=$SQLSAFE_BUILD_ROOT/Tsm/bin
mkdir -p "$OUT"
if [ ! -f "$OUT/libtsmapi64.so" ] || [ "$HERE/tsmapi.c" -nt "$OUT/libtsmapi64.so" ]; then
    gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o "$OUT/libtsmapi64.so.$$" "$HERE/tsmapi.c" -lpthread
    mv -f "$OUT/libtsmapi64.so.$$" "$OUT/libtsmapi64.so"
fi
echo "$OUT"
