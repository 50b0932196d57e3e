#!/usr/bin/env bash
# The README's start command: builds what is needed, then starts MxScout inside the test LAN with
# three stand-in cameras (198.18.0.11-13; the third records to a folder), the winmm/user32 and
# explorer/notepad/browser stand-ins, the update feed, and Xvfb where no display is set.
# Program arguments (e.g. --reset-users) are passed on.
set -e
cd "$(dirname "$0")/.."
if [ "$MXSCOUT_TESTLAN" != 1 ]; then
  bash stubs/build.sh
  dotnet build src/MxScout.csproj -nologo -v:q
  [ -f stubs/feed/latest.json ] || bash stubs/updatefeed.sh --build-only >/dev/null
  exec stubs/testlan.sh bash stubs/start.sh "$@"
fi
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/lib" PATH="$PWD/stubs/bin:$PATH"
rec="${MXSCOUT_RECORDINGS:-/tmp/mxscout-recordings}"; mkdir -p "$rec"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for i in 1 2 3; do
  extra=""; [ $i = 3 ] && extra="--record $rec"
  mono stubs/camera/bin/StandInCamera.exe --ip 198.18.0.1$i --name "Camera $i" --mac 00:03:C5:00:00:1$i $extra > /tmp/mxscout-camera$i.log 2>&1 &
done
if [ -z "$DISPLAY" ]; then Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 & export DISPLAY=:99; sleep 1; fi
bash stubs/updatefeed.sh --serve-only > /tmp/mxscout-feed.log 2>&1 &
export MXSCOUT_UPDATE_URL=http://127.0.0.1:8770/latest.json
export MXSCOUT_WAVE_OUT="${MXSCOUT_WAVE_OUT:-/tmp/mxscout-sound.wav}"
mono src/bin/Debug/net48/MxScout.exe "$@"
