#!/usr/bin/env bash
# Builds the launcher and the stand-ins, serves the game stand-in (plus the files of an optional
# folder) on 127.0.0.1:7778, and runs the launcher under Mono; the server stops when it exits.
# Usage: bash stubs/start.sh [folder] [patch_server.py options, e.g. --files-base URL]
set -euo pipefail
cd "$(dirname "$0")/.."
bin=src/bin/Debug/net48
served=stubs/out/served

dotnet build src/Launcher.csproj -nologo -v q
gcc -shared -fPIC -o "$bin/libuser32.so" stubs/user32.c

# The game is rebuilt only when Game.cs changes, so a mirror serving this folder keeps its hash.
mkdir -p stubs/out
[ stubs/out/game.exe -nt stubs/Game.cs ] || mcs -nologo -out:stubs/out/game.exe stubs/Game.cs
rm -rf "$served" && mkdir -p "$served"
if [ $# -gt 0 ] && [[ "$1" != --* ]]; then cp -r "$1"/. "$served"/; shift; fi
cp stubs/out/game.exe "$served/開拓者.exe"

[ -f "$bin/launcher.json" ] || echo '{ "host": "127.0.0.1" }' > "$bin/launcher.json"

python3 stubs/patch_server.py "$served" --port 7778 "$@" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do
  python3 -c 'import socket; socket.create_connection(("127.0.0.1", 7778), 0.2)' 2>/dev/null && break
  sleep 0.1
done

if [ -n "${DISPLAY:-}" ]; then
  mono "$bin/Launcher.exe"
else
  xvfb-run -a -s "-screen 0 1024x768x24" mono "$bin/Launcher.exe"
fi
