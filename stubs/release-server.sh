#!/usr/bin/env bash
# Stand-in for the publisher's release host (not the real one). Builds the sample release from
# stubs/sample-release and stubs/StandInGame, then serves it with nginx on 127.0.0.1 (nginx
# answers Range requests, so a resumed download can be seen) until stopped with Ctrl+C:
#   /starfall-tales.zip                 the game files wrapped in one folder, StarfallTales/
#   /client/client-manifest.txt         the client manifest (GEMINI_FILES_V1) of the loose files
#   /client/...                         the same files, loose, beside the manifest
# Usage: bash stubs/release-server.sh [OUTPUT_FOLDER]   (PORT=8731, RATE=4m per download by default)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(mkdir -p "${1:-/tmp/lorlelio-release}" && cd "${1:-/tmp/lorlelio-release}" && pwd)
port=${PORT:-8731}
# An earlier build is served as it is, so that a download cut off by a restart can resume;
# delete the folder to build anew.
if [ ! -f "$out/www/starfall-tales.zip" ]; then
  rm -rf "$out/files" "$out/pkg" "$out/www"
  mkdir -p "$out/files" "$out/pkg/StarfallTales" "$out/www/client"

  dotnet build "$here/StandInGame/StandInGame.csproj" -nologo -v q -o "$out/game" >/dev/null
  cp -r "$here/sample-release/." "$out/files/"
  cp "$out/game/StandInGame.exe" "$out/files/StarfallTales.exe"
  # A larger data file, so that progress, speed, cancel and resume can be watched.
  head -c 25165824 /dev/urandom > "$out/files/data/music.pak"

  cp -r "$out/files/." "$out/pkg/StarfallTales/"
  (cd "$out/pkg" && python3 -m zipfile -c "$out/www/starfall-tales.zip" StarfallTales)

  cp -r "$out/files/." "$out/www/client/"
  {
    echo GEMINI_FILES_V1
    cd "$out/files"
    find . -type f | sed 's|^\./||' | sort | while IFS= read -r f; do
      printf '%s\t%s\t%s\n' "$(sha256sum "$f" | cut -d' ' -f1)" "$(stat -c %s "$f")" "$(printf %s "$f" | base64 -w0)"
    done
  } > "$out/www/client/client-manifest.txt"
fi

cat > "$out/nginx.conf" <<CONF
daemon off;
pid $out/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  types { application/zip zip; text/plain txt; text/html html; }
  default_type application/octet-stream;
  server { listen 127.0.0.1:$port; root $out/www; limit_rate ${RATE:-4m}; }
}
CONF
echo "Package SHA-256 (for Package.Sha256): $(sha256sum "$out/www/starfall-tales.zip" | cut -d' ' -f1)"
echo "Serving $out/www on http://127.0.0.1:$port/"
exec nginx -c "$out/nginx.conf" -p "$out"
