#!/usr/bin/env bash
# Builds the three programs and the desktop stand-in, then runs the tests on a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/native/build.sh build/native
dotnet build tests/Tests.csproj
. stubs/env.sh
# Every run starts from an empty data folder and registry, never the user's own.
data=$(mktemp -d)
export XDG_DATA_HOME="$data" MONO_REGISTRY_PATH="$data/registry"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/Tests.csproj --no-build
