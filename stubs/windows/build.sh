#!/usr/bin/env bash
# Builds the Windows font API stand-in (fontapi.c) into libgdi32.so and libuser32.so and maps
# gdi32.dll/user32.dll to them for Mono in ~/.mono/config, which adds to and overrides the global
# /etc/mono/config. Puts the explorer.exe stand-in beside them; add this folder's bin/ to PATH.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin" ~/.mono
gcc -shared -fPIC -O2 -o "$here/bin/libgdi32.so" "$here/fontapi.c"
cp "$here/bin/libgdi32.so" "$here/bin/libuser32.so"
install -m 755 "$here/explorer.exe" "$here/bin/explorer.exe"
cat > ~/.mono/config <<CONFIG
<configuration>
  <dllmap dll="gdi32.dll" target="$here/bin/libgdi32.so" os="!windows"/>
  <dllmap dll="user32.dll" target="$here/bin/libuser32.so" os="!windows"/>
</configuration>
CONFIG
echo "stubs/windows: $here/bin"
