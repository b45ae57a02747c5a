#!/bin/sh
# Stands in for Windows (issue 7, part 3): builds libuser32.so, libkernel32.so, WindowsHost.exe
# and the start script's hastray into stubs/windows/build/.
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -o build/libuser32.so user32.c -lX11
gcc -shared -fPIC -O2 -o build/libkernel32.so kernel32.c
gcc -O2 -o build/hastray hastray.c -lX11
dotnet build WindowsHost.csproj -nologo -v q -o build
