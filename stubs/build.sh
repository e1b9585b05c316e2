#!/usr/bin/env bash
# Builds the native stand-ins into stubs/bin, laid out as the program looks for them; the test
# project copies them beside its assembly.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin/lib
gcc -shared -fPIC -O2 -o bin/libSiUSBXp.so SiUSBXp/siusbxp.c
# Mono resolves [DllImport("lib/D3DSourceReader.dll")] to lib/D3DSourceReader.dll.so.
gcc -shared -fPIC -O2 -o bin/lib/D3DSourceReader.dll.so D3DSourceReader/d3dsourcereader.c
