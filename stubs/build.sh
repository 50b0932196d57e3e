#!/usr/bin/env bash
# Builds the stand-ins: the camera (stubs/camera) and the native winmm and user32 libraries (stubs/lib).
set -e
cd "$(dirname "$0")"
mkdir -p lib
[ -f winmm/winmm.c ] && gcc -shared -fPIC -O2 -o lib/libwinmm.so winmm/winmm.c -lpthread
[ -f user32/user32.c ] && gcc -shared -fPIC -O2 -o lib/libuser32.so user32/user32.c -lX11 -lXss
[ -f camera/StandInCamera.csproj ] && dotnet build camera/StandInCamera.csproj -nologo -v:q -o camera/bin
exit 0
