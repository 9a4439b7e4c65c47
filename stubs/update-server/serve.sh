#!/usr/bin/env bash
# Stand-in for the real update server, which can't be had here: it publishes this program under a
# chosen version and serves it on 127.0.0.1 with a latest.json feed offering that version.
# Usage: stubs/update-server/serve.sh [port] [version]   (defaults 8765 and 2.0.6; 2.0.5 offers the
# current version, so the program should report that it is up to date)
set -euo pipefail

port="${1:-8765}"
version="${2:-2.0.6}"
repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"

case "$(uname -m)" in
  x86_64) rid=linux-x64 ;;
  aarch64 | arm64) rid=linux-arm64 ;;
  *) echo "serve.sh: no runtime identifier known for $(uname -m)" >&2; exit 1 ;;
esac

# A fixed folder rather than mktemp, so nothing is left behind when the server is killed: the next
# run simply replaces it.
out="${TMPDIR:-/tmp}/screen-timer-update-server"
rm -rf "$out"

# The version is stamped into the assembly, so the downloaded copy reports the newer version.
dotnet publish "$repo/src/ScreenTimer.csproj" -c Release -r "$rid" --self-contained false \
  -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true \
  -p:Version="$version" -o "$out"

cat > "$out/latest.json" <<JSON
{"version": "$version", "notes": "Stand-in update $version from the local update server.", "url": "ScreenTimer"}
JSON

echo "Offering $version at http://127.0.0.1:$port/ (feed: http://127.0.0.1:$port/latest.json)"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
