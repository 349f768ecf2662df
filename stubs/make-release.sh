#!/usr/bin/env bash
# Stand-in for the translators' publishing: makes a release folder from a game folder and translated archives,
# and signs its manifest.json with their private key (an EC P-256 key made by openssl).
# Usage: stubs/make-release.sh <release id> <game folder> <archives folder> <release folder> <private key .pem>
set -e
[ $# -eq 5 ] || { echo "usage: $0 <release id> <game folder> <archives folder> <release folder> <private key .pem>" >&2; exit 2; }
id=$1 game=$2 archives=$3 out=$4 key=$5 files=
mkdir -p "$out"
for name in lc_story.dat lc_map.dat; do
  [ -f "$archives/$name" ] || continue
  path=CALLOFDRAGONS_Data/StreamingAssets/$name
  cp "$archives/$name" "$out/$name"
  files="$files${files:+,}{\"path\":\"$path\",\"artifact\":\"$name\",\"size\":$(stat -c %s "$out/$name"),\"original_sha256\":\"$(sha256sum < "$game/$path" | cut -c1-64)\",\"patched_sha256\":\"$(sha256sum < "$out/$name" | cut -c1-64)\"}"
done
printf '{"schema":1,"release_id":"%s","files":[%s],"entries":[]}\n' "$id" "$files" > "$out/manifest.json"
openssl dgst -sha256 -sign "$key" -out "$out/manifest.sig" "$out/manifest.json"
