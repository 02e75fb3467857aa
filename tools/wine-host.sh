#!/usr/bin/env bash
# Runs DalvaRa.Bridge, a Windows program, on Linux under Wine with CUPS as the spooler behind it.
#   bash tools/wine-host.sh test          set up what is missing, build, run the tests
#   bash tools/wine-host.sh start [ARGS]  set up what is missing, build, start DalvaRa.Bridge.exe ARGS
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
export WINEPREFIX="$root/.wine" WINEDEBUG=-all
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo

install_packages() {
  local missing=""
  for cmd in wine xvfb-run xauth cupsd lpadmin lpstat; do command -v "$cmd" >/dev/null || missing=1; done
  [ -f /usr/lib/cups/backend/cups-pdf ] && [ -n "$(fc-list 'DejaVu Sans' 2>/dev/null)" ] || missing=1
  [ -z "$missing" ] && return
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q --no-install-recommends \
    wine64 wine xvfb xauth cups cups-client cups-bsd printer-driver-cups-pdf fonts-dejavu-core
}

# The printers the bridge sees: Thermal80 (default, its PDFs land in ~/PDF), Office, and
# Microsoft_Print_to_PDF, which gets a FILE: port in Wine below so it counts as a file printer.
setup_printers() {
  if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    $sudo /usr/sbin/cupsd
    for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
  fi
  lpstat -p Thermal80 >/dev/null 2>&1 || $sudo lpadmin -p Thermal80 -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
  lpstat -p Office >/dev/null 2>&1 || $sudo lpadmin -p Office -E -v file:///dev/null
  lpstat -p Microsoft_Print_to_PDF >/dev/null 2>&1 || $sudo lpadmin -p Microsoft_Print_to_PDF -E -v file:///dev/null
  $sudo lpadmin -d Thermal80
}

# A Wine prefix of the project's own. Wine copies the CUPS queues into it when it is made.
setup_prefix() {
  [ -f "$WINEPREFIX/.bridge-ready" ] && return
  xvfb-run -a wineboot -i
  wineserver -w
  wine reg add 'HKLM\System\CurrentControlSet\Control\Print\Printers\Microsoft_Print_to_PDF' /v Port /d FILE: /f
  # The fonts the program asks for are not on Linux; DejaVu Sans stands in and covers Arabic.
  for font in "Segoe UI" "Tahoma" "Microsoft Sans Serif" "Arial"; do
    wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$font" /d "DejaVu Sans" /f
  done
  # A crashing process prints its backtrace and ends instead of waiting at a dialog.
  wine reg add 'HKCU\Software\Wine\WineDbg' /v ShowCrashDialog /t REG_DWORD /d 0 /f
  wineserver -w
  touch "$WINEPREFIX/.bridge-ready"
}

# WebView2StandIn=true: the Edge WebView2 Runtime cannot be installed here (see README).
publish() {
  dotnet publish "$1" -c Release -r "$rid" --self-contained -p:WebView2StandIn=true -o "$2" -v q -nologo
}

install_packages
setup_printers
setup_prefix
publish src/DalvaRa.Bridge.csproj out/app

case "${1:-start}" in
  test)
    publish tests/DalvaRa.Bridge.Tests/DalvaRa.Bridge.Tests.csproj out/tests
    wineserver -k 2>/dev/null || true
    xvfb-run -a -s "-screen 0 1280x900x24" wine out/tests/DalvaRa.Bridge.Tests.exe
    ;;
  start)
    shift $(( $# > 0 ? 1 : 0 ))
    if [ -n "${DISPLAY:-}" ]; then
      exec wine out/app/DalvaRa.Bridge.exe "$@"
    fi
    exec xvfb-run -a -s "-screen 0 1280x900x24" wine out/app/DalvaRa.Bridge.exe "$@"
    ;;
  *) echo "usage: bash tools/wine-host.sh test | start [ARGS...]" >&2; exit 2 ;;
esac
