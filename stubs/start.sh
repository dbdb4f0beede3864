#!/usr/bin/env bash
# Starts CaptureStudio on Linux/X11 (the current DISPLAY) with its stand-ins: the licence server
# (stubs/licence-server, on the catalog's port 47110, stopped when the program exits) and the
# FFmpeg wrappers (stubs/ffmpeg, first on PATH). Arguments go to the program (e.g. --tray).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"

if [ -z "${DISPLAY:-}" ]; then
  echo "DISPLAY is not set: start an X server first (see README, Starting the program)." >&2
  exit 1
fi

python3 "$root/stubs/licence-server/server.py" 47110 &
server=$!
trap 'kill "$server" 2>/dev/null' EXIT

export PATH="$root/stubs/ffmpeg:$PATH"
dotnet run --project "$root/001_CaptureStudioApp" -- "$@"
