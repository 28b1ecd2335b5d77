#!/usr/bin/env bash
# Stands in for the MzansiCall update server (solviria.co.za/solviria-softphone). It builds a newer
# copy of the program (version 1.0.1), writes the manifest the program reads at api/version.php with
# that file's size and SHA-256, and serves both on 127.0.0.1 until Ctrl+C.
#   stubs/update-server/serve.sh [port]              port defaults to 8765
#   UPDATE_MANDATORY=true stubs/update-server/serve.sh   offers 1.0.1 as a mandatory update
# Start the program against it with MZANSICALL_UPDATE_BASE_URL=http://127.0.0.1:<port>.
set -euo pipefail
port=${1:-8765}
root=$(cd "$(dirname "$0")/../.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

dotnet build "$root/src/MzansiCall.csproj" -p:Version=1.0.1 -o "$work/build" -nologo -v q
mkdir -p "$work/site/api"
cp "$work/build/MzansiCall.exe" "$work/site/MzansiCall.exe"
cat > "$work/site/api/version.php" <<JSON
{
  "latestVersion": "1.0.1",
  "downloadUrl": "http://127.0.0.1:$port/MzansiCall.exe",
  "fileSize": $(stat -c %s "$work/site/MzansiCall.exe"),
  "sha256": "$(sha256sum "$work/site/MzansiCall.exe" | cut -d' ' -f1)",
  "mandatory": ${UPDATE_MANDATORY:-false},
  "releaseNotes": ["Version 1.0.1 from the local stand-in update server."]
}
JSON
cat "$work/site/api/version.php"
echo "Serving http://127.0.0.1:$port (start the program with MZANSICALL_UPDATE_BASE_URL=http://127.0.0.1:$port)"
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$work/site"
