# Puts the stand-ins in stubs/ where Mono and Process.Start look: the desktop DLLs built into
# build/native, with the Mono configuration that reaches them, and schtasks.exe on PATH. Sourced
# by build.sh and run.sh from the project's root.
export LD_LIBRARY_PATH="$PWD/build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$PWD/build/native/mono.config"
export PATH="$PWD/stubs:$PATH"
