#!/usr/bin/env bash
# Builds the three programs and the desktop stand-in, then runs the tests on a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/native/build.sh build/native
dotnet build tests/Tests.csproj
. stubs/env.sh
# Every run starts from an empty data folder, desktop and registry (Mono keeps it under HOME),
# never the user's own.
data=$(mktemp -d)
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" HOME="$data/home"
export XDG_DATA_HOME="$data/local" XDG_DESKTOP_DIR="$data/Desktop"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/Tests.csproj --no-build "$@"
