#!/bin/bash
# Starts the launcher against the stand-ins: builds it, serves stubs/published with the stub
# update server on 127.0.0.1, writes velrono-launcher.ini beside ObleNo.exe (update server,
# stand-in game, game arguments) and runs the launcher, under xvfb-run when no DISPLAY is set.
# The server stops when the launcher exits. PORT and GAME_EXE override the defaults.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/src/ObleNo/bin/Debug/net48
port=${PORT:-8470}
dotnet build "$root/src/ObleNo" -nologo -v q
"$root/stubs/server.sh" "$root/stubs/published" "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 0.2; done
cat > "$bin/velrono-launcher.ini" << INI
UpdateBaseUrl=http://127.0.0.1:$port/
GameExe=${GAME_EXE:-$root/stubs/game.sh}
GameArgs=-windowed -lang en
INI
cd "$bin"
if [ -n "$DISPLAY" ]; then mono ObleNo.exe; else xvfb-run -a -s "-screen 0 1280x900x24" mono ObleNo.exe; fi
