#!/usr/bin/env bash
# Starts one program under Mono with the stand-ins in stubs/: ./run.sh tray|launcher|setup [arguments]
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
    tray) program=002_YuanShenCaps/bin/Debug/net48/GenshinBiliCaps.exe ;;
    launcher) program=001_part/bin/Debug/net48/NekoLauncher.exe ;;
    setup) program=004_part/bin/Debug/net48/Setup.exe ;;
    *) echo "usage: ./run.sh tray|launcher|setup [arguments]" >&2; exit 2 ;;
esac
shift
. stubs/env.sh
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$program" "$@"; fi
exec mono "$program" "$@"
