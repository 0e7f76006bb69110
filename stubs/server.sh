#!/bin/bash
# Stand-in for the publisher's update server: writes manifest.txt for a published folder, one
# line a file as SHA256|SIZE|PATH (the manifest itself left out), then serves the folder over
# HTTP on 127.0.0.1 with python3's http.server.
# Usage: stubs/server.sh [folder] [port]
dir=${1:-$(dirname "$0")/published}
port=${2:-8470}
cd "$dir" || exit 1
find . -type f ! -name manifest.txt | sed 's|^\./||' | sort | while read -r f; do
    echo "$(sha256sum "$f" | cut -d' ' -f1)|$(stat -c %s "$f")|$f"
done > manifest.txt
exec python3 -m http.server "$port" --bind 127.0.0.1
