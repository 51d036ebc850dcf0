#!/bin/sh
# Stand-in for the Windows desktop DLLs (user32, kernel32, uxtheme, wtsapi32,
# xinput1_4): builds winapi.c over X11 and installs it under each DLL's name
# (libuser32.so ...), where Mono finds it through LD_LIBRARY_PATH.
# Usage: build.sh OUTPUT_FOLDER
set -e
out=${1:?usage: build.sh OUTPUT_FOLDER}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
gcc -Wall -O2 -shared -fPIC -fvisibility=hidden -o "$out/libuser32.so" "$here/winapi.c" -lX11 -lXtst -lpthread
for name in kernel32 uxtheme wtsapi32 xinput1_4; do
    ln -sf libuser32.so "$out/lib$name.so"
done
# Mono keeps a few kernel32 entries inside itself, and while its configuration names kernel32 it
# never opens libkernel32.so: a copy without that entry sends the calls here (env.sh sets
# MONO_CONFIG to it).
sed '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' /etc/mono/config > "$out/mono.config"
