#!/usr/bin/env bash
# Builds ObleLio.exe and starts it as a user does, each test with a fresh XDG_DATA_HOME
# (Mono's LocalApplicationData). Needs a display: run under xvfb-run -a.
cd "$(dirname "$0")/.."
export PATH="$PATH:$HOME/.dotnet/tools"
exe=$PWD/bin/Debug/net48/ObleLio.exe tmp=$(mktemp -d) passed=0 failed=0
dotnet build -v q -nologo || exit 1
hash=$(sha256sum obj/Debug/net48/payload.zip | cut -d' ' -f1)
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi; }
fresh() { export XDG_DATA_HOME=$(mktemp -d -p "$tmp"); }
# start <folder>: runs the exe from that folder; its output goes to $out, its exit code to $code.
start() { out=$(cd "$1" && mono "$exe" 2>&1); code=$?; }
# start_with_box <folder> [exe]: the same, and dismisses the error box; $error is ultimo-error-exe.txt.
start_with_box() {
  (cd "$1" && mono "${2:-$exe}" > /dev/null 2>&1) & pid=$!
  box=$(timeout 60 xdotool search --sync --name ObleLio | head -1)
  [ -n "$box" ] && xdotool windowfocus --sync "$box" key Return
  wait $pid; code=$?; error=$(cat "$XDG_DATA_HOME/ObleLio/ultimo-error-exe.txt" 2>/dev/null)
}

fresh; start stubs
versions=$XDG_DATA_HOME/ObleLio/versions script=$versions/$hash/ObleLio-Launcher/Arranque.ps1
check "first start unpacks the bundle and runs Arranque.ps1" \
  '[ $code = 0 ] && [[ $out == *"versions/$hash/ObleLio-Launcher"* ]] && cmp -s "$script" payload/ObleLio-Launcher/Arranque.ps1 && [ "$(ls -A "$versions")" = "$hash" ]'

touch "$versions/$hash/extra.txt"; start stubs; reused=$([ -e "$versions/$hash/extra.txt" ] && echo yes)
echo changed > "$script"; start stubs
check "a later start reuses the intact folder and rewrites a changed one" \
  '[ "$reused" = yes ] && cmp -s "$script" payload/ObleLio-Launcher/Arranque.ps1'

python3 -c 'import zipfile, sys; z = zipfile.ZipFile(sys.argv[1], "w"); z.writestr("ObleLio-Launcher/Arranque.ps1", "exit 0"); z.writestr("../fuera.txt", "x")' "$tmp/bad.zip"
dotnet build -v q -nologo -p:Payload="$tmp/bad.zip" -o "$tmp/bad" > /dev/null || exit 1
fresh; start_with_box stubs "$tmp/bad/ObleLio.exe"
check "an entry outside the folder is refused" \
  '[ -n "$box" ] && [[ $error == *"Ruta interna inválida"* ]] && [ -z "$(find "$tmp" -name fuera.txt)" ]'

mkdir -p "$tmp/failing/WindowsPowerShell/v1.0"
printf '#!/bin/sh\nexit 1\n' > "$tmp/failing/WindowsPowerShell/v1.0/powershell.exe"; chmod +x "$tmp/failing/WindowsPowerShell/v1.0/powershell.exe"
fresh; start_with_box "$tmp/failing"
check "a failing launcher script is reported" '[ -n "$box" ] && [[ $error == *"El launcher terminó con un error"* ]]'

rm -rf "$tmp"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
