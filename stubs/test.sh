#!/usr/bin/env bash
# The README's test command: builds the stand-ins, the program and the tests, then runs the tests
# inside the test LAN (stubs/testlan.sh) under Xvfb, with a temporary HOME so that no real settings
# file is touched. Extra arguments go to `dotnet test` (e.g. --filter CameraApiTests).
set -e
cd "$(dirname "$0")/.."
bash stubs/build.sh
dotnet build tests/MxScout.Tests.csproj -nologo -v:q
[ -f stubs/feed/latest.json ] || bash stubs/updatefeed.sh --build-only >/dev/null   # the update feed for UpdaterTests
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
export HOME="$(mktemp -d)" MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/lib" PATH="$PWD/stubs/bin:$PATH"
stubs/testlan.sh xvfb-run -a dotnet test tests/MxScout.Tests.csproj --no-build "$@"
