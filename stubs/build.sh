#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/bin: the Windows DLL stand-ins (one C file, one .so per
# DLL name) and the emulator stand-in, laid in as boej_v2.exe and cs_v2.exe.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
for n in user32 dwmapi kernel32 mfplay vcruntime140; do
    gcc -shared -fPIC -O2 -o "$here/bin/lib$n.so" "$here/winstubs.c" -ldl -lpthread
done
if [ -d "$here/Emulator" ]; then
    dotnet build "$here/Emulator" -c Release -o "$here/bin/emu" -nologo -v q >/dev/null
    cp "$here/bin/emu/Emulator.exe" "$here/bin/boej_v2.exe"
    cp "$here/bin/emu/Emulator.exe" "$here/bin/cs_v2.exe"
fi
