#!/usr/bin/env bash
# STAND-IN for the update server (the real feed is a latest.json on the internet, read by
# src/Core/Updater.cs). It builds the program as a newer version, writes a latest.json for it and
# serves both on 127.0.0.1, so that Help > Check for Updates, the offer bar and Install can be
# tried here. The real src/ is not touched: a copy of it is built as a release of these sources is
# made, with every literal of the current version (Program.Version, the title, About, the update
# check, the user agents, the project's <Version>) changed to the new one.
#
# Usage:
#   stubs/updatefeed.sh [--build-only | --serve-only] [VERSION]      (VERSION default 1.18.0)
#     (no option)    build, write the feed, then serve it (serving needs the test LAN, below)
#     --build-only   build and write the feed only (run it outside the test LAN: restore may
#                    need NuGet)
#     --serve-only   serve a feed built before; runs in the foreground until killed
#   Serving runs only inside the test LAN, in the same namespace as the program, e.g.
#     stubs/updatefeed.sh --build-only
#     stubs/testlan.sh bash -c 'stubs/updatefeed.sh --serve-only & S=$!;
#         MXSCOUT_UPDATE_URL=http://127.0.0.1:8770/latest.json mono src/bin/.../MxScout.exe; kill $S'
#
# Environment:
#   MXSCOUT_FEED_DIR   where MxScout.exe and latest.json go (default stubs/feed, git-ignored)
#   MXSCOUT_FEED_PORT  port on 127.0.0.1 (default 8770)
#   MXSCOUT_FEED_SRC   the sources to build (default src/ beside stubs/)
# It prints the value for MXSCOUT_UPDATE_URL:  http://127.0.0.1:PORT/latest.json
#
# latest.json holds what Updater.cs reads: version, notes, size, sha256, url (plain http is
# accepted because MXSCOUT_UPDATE_URL being set is the Updater's testing mode). The exe's
# ProductVersion is VERSION too, as the Updater checks it after the download.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${MXSCOUT_FEED_DIR:-$here/feed}
src=${MXSCOUT_FEED_SRC:-$here/../src}
port=${MXSCOUT_FEED_PORT:-8770}
mode=all
case "${1:-}" in --build-only) mode=build; shift ;; --serve-only) mode=serve; shift ;; esac
ver=${1:-1.18.0}
[[ $ver =~ ^[0-9]+(\.[0-9]+){1,3}$ ]] || { echo "updatefeed: bad version '$ver'" >&2; exit 2; }
url="http://127.0.0.1:$port"

tmp=
build() {
    tmp=$(mktemp -d /tmp/mxscout-feed.XXXXXX)
    trap 'rm -rf "$tmp"' EXIT
    (cd "$src" && tar --exclude=./bin --exclude=./obj -cf - .) | (cd "$tmp" && tar -xf -)
    local cur
    cur=$(sed -nE 's/.*public const string Version = "([^"]*)".*/\1/p' "$tmp/Program.cs")
    [ -n "$cur" ] && grep -rlF "$cur" "$tmp" | xargs -r sed -i "s/\b${cur//./\\.}\b/$ver/g"
    grep -q "public const string Version = \"$ver\"" "$tmp/Program.cs" \
        || { echo "updatefeed: no 'public const string Version' in Program.cs" >&2; exit 1; }
    echo "updatefeed: building version $ver from a copy of $src ..." >&2
    dotnet build "$tmp/MxScout.csproj" -c Release -nologo -v q -o "$tmp/out" \
        -p:Version="$ver" -p:OutputType=WinExe -p:IncludeSourceRevisionInInformationalVersion=false >&2
    mkdir -p "$dir"
    cp "$tmp/out/MxScout.exe" "$dir/MxScout.exe"
    local size sha
    size=$(stat -c %s "$dir/MxScout.exe")
    sha=$(sha256sum "$dir/MxScout.exe" | cut -d' ' -f1)
    VER="$ver" SIZE="$size" SHA="$sha" URL="$url/MxScout.exe" python3 -c '
import json, os
print(json.dumps({
    "version": os.environ["VER"],
    "notes": "Test build " + os.environ["VER"] + " from the update feed stand-in.\n- Nothing new: the same program with a higher version number.",
    "size": int(os.environ["SIZE"]),
    "sha256": os.environ["SHA"],
    "url": os.environ["URL"],
}, indent=2))' > "$dir/latest.json"
    echo "updatefeed: wrote $dir/latest.json and $dir/MxScout.exe ($size bytes)" >&2
    rm -rf "$tmp"; trap - EXIT
}

serve() {
    [[ -f $dir/latest.json ]] || { echo "updatefeed: no feed in $dir - build it first" >&2; exit 1; }
    if [[ ${MXSCOUT_TESTLAN:-} != 1 ]]; then
        echo "updatefeed: serving runs only inside the test LAN: stubs/testlan.sh ... (see the top of this file)" >&2
        exit 1
    fi
    echo "MXSCOUT_UPDATE_URL=$url/latest.json"
    exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
}

case $mode in
    build) build; echo "MXSCOUT_UPDATE_URL=$url/latest.json" ;;
    serve) serve ;;
    all)   build; serve ;;
esac
