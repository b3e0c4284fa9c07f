#!/bin/sh
# Builds the CantabileCore stand-in into the folder given as the first argument.
set -e
mkdir -p "${1:?usage: build.sh OUTPUT_FOLDER}"
OUT="$(cd "$1" && pwd)"
cd "$(dirname "$0")"
x86_64-w64-mingw32-gcc -shared -O2 -o "$OUT/CantabileCore.dll" CantabileCore.c
