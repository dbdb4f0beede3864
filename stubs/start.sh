#!/usr/bin/env bash
# Starts CaptureStudio on Linux/X11 (the current DISPLAY) with its stand-ins: the licence server
# (stubs/licence-server, on the catalog's port 47110), the update feed (stubs/update-feed, https
# on the catalog's port 47111, its certificate trusted by the program alone), both stopped when the
# program exits, and the FFmpeg wrappers (stubs/ffmpeg, first on PATH). Arguments go to the
# program (e.g. --tray).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"

if [ -z "${DISPLAY:-}" ]; then
  echo "DISPLAY is not set: start an X server first (see README, Starting the program)." >&2
  exit 1
fi

python3 "$root/stubs/licence-server/server.py" 47110 &
server=$!
cert="$(mktemp --suffix=.pem)"
python3 "$root/stubs/update-feed/server.py" 47111 "$cert" &
feed=$!
trap 'kill "$server" "$feed" 2>/dev/null; rm -f "$cert"' EXIT

export PATH="$root/stubs/ffmpeg:$PATH"
# Built first, so SSL_CERT_FILE (where .NET on Linux reads trusted roots) reaches the program alone,
# not NuGet's restore; the program reads it at its first https request, long after the feed wrote it.
dotnet build "$root/src/CaptureStudio.App" -v q
# Avalonia looks up the CLIPBOARD atom once, at start, and only if it exists; a desktop session has
# always made it, a new X server has not, so xclip makes it (a read, which leaves the clipboard as is).
xclip -o -selection clipboard >/dev/null 2>&1 || true
SSL_CERT_FILE="$cert" dotnet run --no-build --project "$root/src/CaptureStudio.App" -- "$@"
