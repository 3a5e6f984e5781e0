#!/usr/bin/env bash
# Lays the ffmpeg stand-in (ffmpeg.exe) and the ffmpeg 4.1 it runs (ffmpeg-4.1/ffmpeg.exe, from npm)
# beside a self-contained win-x64 publish of MacPad Host.
#   dotnet publish MacPad.Host -c Release -r win-x64 --self-contained -o publish/host
#   stubs/ffmpeg/fetch.sh publish/host
set -euo pipefail
dest=$(realpath "${1:?usage: fetch.sh HOST_PUBLISH_DIR}")
here=$(cd "$(dirname "$0")" && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

tgz=$(cd "$tmp" && npm pack --silent @ffmpeg-installer/win32-x64@4.1.0)
tar -xzf "$tmp/$tgz" -C "$tmp"
dotnet publish "$here/ffmpeg.csproj" -c Release -o "$tmp/stub"

# Both are self-contained publishes of one .NET runtime: the Host's own files stay as they are.
cp -rn "$tmp/stub/." "$dest/"
mkdir -p "$dest/ffmpeg-4.1"
cp "$tmp/package/ffmpeg.exe" "$dest/ffmpeg-4.1/ffmpeg.exe"
echo "ffmpeg stand-in and ffmpeg 4.1 laid in $dest"
