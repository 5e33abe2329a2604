#!/bin/bash
# Builds the pane and its stand-ins into out/ (the stand-ins beside the exe); "./build.sh test"
# then builds the tests into out/tests and runs them with xunit's console runner under mono.
set -euo pipefail
cd "$(dirname "$0")"
OUT="$PWD/out"
for project in stubs/Shell stubs/UIAutomationTypes stubs/UIAutomationClient src; do
    dotnet build "$project" -nologo -v quiet -c Release -o "$OUT"
done
gcc -shared -fPIC -O2 -o "$OUT/libuser32.so" stubs/native/user32.c
gcc -shared -fPIC -O2 -o "$OUT/libshell32.so" stubs/native/shell32.c
[ "${1:-}" = test ] || exit 0

dotnet build tests -nologo -v quiet -c Release -o "$OUT/tests"
cp "$OUT"/*.dll "$OUT"/*.so "$OUT/tests/"
cp -r "$OUT/Art" "$OUT/tests/"
PACKAGES="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')"
# A home of their own keeps the tests' registry, settings and trash apart from the user's.
HOME="$(mktemp -d)" PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all \
    mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$OUT/tests/XPExplorerTaskPane.Tests.dll" -noshadow -parallel none \
    | tee "$OUT/tests/results.txt" || status=$?
# The summary again as a plain "N passed, N failed" line.
awk '/Total:/ { gsub(",", ""); print $3 - $5 - $7 - $9 " passed, " $5 + $7 " failed" }' "$OUT/tests/results.txt"
exit "${status:-0}"
