#!/bin/sh
# Builds the GL library stand-in (see GlLibrary.def) into the folder given as the first argument.
set -e
mkdir -p "${1:?usage: build.sh OUTPUT_FOLDER}"
OUT="$(cd "$1" && pwd)"
cd "$(dirname "$0")"
echo 'int __stdcall DllMain(void *module, unsigned reason, void *reserved) { return 1; }' |
  x86_64-w64-mingw32-gcc -shared -nostdlib -x c - -x none GlLibrary.def -Wl,-e,DllMain -o "$OUT/#65671608.dll"
