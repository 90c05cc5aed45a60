#!/usr/bin/env bash
# Adds a font file to the repository server stand-in, as an administrator would, through its
# upload call. Usage: add-font.sh URL TOKEN FILE "FULL NAME" [STYLE] [FAMILY]
set -euo pipefail
url=${1%/}; token=$2; file=$3; full=$4; style=${5:-Regular}; family=${6:-$full}
ext=${file##*.}
req=$(mktemp)
trap 'rm -f "$req"' EXIT
printf '{"family":"%s","style":"%s","full_name":"%s","windows_name":"%s (TrueType)","file_name":"%s","format":"%s","sha256":"%s","data":"' \
  "$family" "$style" "$full" "$full" "$(basename "$file")" "${ext,,}" "$(sha256sum "$file" | cut -d' ' -f1)" > "$req"
base64 -w0 "$file" >> "$req"
echo '"}' >> "$req"
curl -sS -H "Authorization: Bearer $token" -H "Content-Type: application/json" --data-binary @"$req" "$url/api/fonts"
echo
