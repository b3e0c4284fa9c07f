#!/usr/bin/env bash
# Builds the tests self-contained for win-x64 and runs them under Wine on a virtual display.
# Prints the runner's summary and the plain line "P passed, F failed"; exits with the runner's code.
set -u
here=$(cd "$(dirname "$0")" && pwd)
out="${TESTS_OUT:-$here/bin/publish}"
dotnet publish "$here/Tests.csproj" -c Release -o "$out" ${TESTS_ARTIFACTS:+--artifacts-path "$TESTS_ARTIFACTS"} -nologo -v quiet -clp:ErrorsOnly || exit 1
# Write-xor-execute makes the runtime crash under Wine when dynamic methods are finalized.
export DOTNET_EnableWriteXorExecute=0 WINEDEBUG=-all WINEPREFIX="${WINEPREFIX:-$here/bin/wineprefix}"
# The prefix has no fonts of its own that DirectWrite lists; Tahoma (its fallback) is drawn with DejaVu Sans.
wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v Tahoma /t REG_SZ /d 'DejaVu Sans' /f >/dev/null 2>&1; wineserver -w
log="$out.log"
xvfb-run -a wine "$out/Tests.exe" "$@" 2>&1 | grep --line-buffered -v '^X connection' | tee "$log"
rc=${PIPESTATUS[0]}
summary=$(grep -E 'Total: [0-9]+' "$log" | tail -n 1)
num() { echo "$summary" | sed -nE "s/.*$1: ([0-9]+).*/\1/p"; }
total=$(num Total); failed=$(num Failed); errors=$(num Errors); skipped=$(num Skipped); notrun=$(num 'Not Run')
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - errors - skipped - notrun)) passed, $((failed + errors)) failed"
exit "$rc"
