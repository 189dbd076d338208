#!/usr/bin/env bash
# Starts BrareVan Companion on Linux, where its Windows host is replaced: Wine stands in for
# Windows, Xvfb for the screen when no DISPLAY is set, and CUPS queues (printers/setup.sh) for the
# printers. Publishes the program self-contained for win-x64 into out/, prepares the Wine prefix
# and runs it; arguments such as --tray are handed on.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v wine >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64 xvfb xauth
fi
# Wine's desktop and tray belong to the display they started on, so all of it runs on one.
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1280x900x24" "$0" "$@"
fi
# Wine reads the printers at its start, so CUPS comes first.
"$root/stubs/printers/setup.sh"
dotnet publish "$root/src/BrareVanCompanion.csproj" -c Release -r win-x64 --self-contained -o "$root/out"
export WINEDEBUG=-all
# Under Wine the runtime's W^X double mapping of JIT code ends the process at a later garbage
# collection ("Internal CLR error"); Windows itself does not need this.
export DOTNET_EnableWriteXorExecute=0
# The first start creates the Wine prefix, without Wine's own .NET and browser, and waits for it.
WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i && wineserver -w
# Wine has no Segoe UI, which the windows ask for.
for font in "Segoe UI" "Segoe UI Semibold"; do
  wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$font" /t REG_SZ /d "DejaVu Sans" /f >/dev/null
done
exec wine "$root/out/BrareVanCompanion.exe" "$@"
