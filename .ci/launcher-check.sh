#!/usr/bin/env bash
# Runs the built launcher under Mono + Xvfb in a temporary install root:
# 1) with a ready update in pending/: the zip lands in app/, version.txt is the new version, pending/ is empty,
#    and it reports that the program could not be started (there is no program here);
# 2) with nothing pending: no file changes;
# 3) with launcher.json's UpdateUrl on a local python3 http.server offering 2.0.0: the first run downloads it into
#    pending/ (version.txt unchanged), the second installs it and fetches nothing; with the server gone the
#    download is reported as failed and nothing changes.
# Usage: bash .ci/launcher-check.sh path/to/ZalbeTix.Launcher.exe
set -uo pipefail
exe="$(realpath "${1:?usage: launcher-check.sh path/to/ZalbeTix.Launcher.exe}")"
root="$(mktemp -d)"
srv="$(mktemp -d)"
http=
trap '[ -z "$http" ] || kill "$http"; rm -rf "$root" "$srv"' EXIT
fail() { echo "FAIL launcher-check: $*"; exit 1; }

cp "$exe" "$root/ZalbeTix.Launcher.exe"
mkdir -p "$root/app/old" "$root/pending" "$root/pkg/sub"
echo 1.0.0 > "$root/version.txt"
echo old > "$root/app/readme.txt"
echo keep > "$root/app/old/keep.txt"
echo '{ "version": "1.0.1", "file": "v1.0.1.zip" }' > "$root/pending/manifest.json"
echo sig > "$root/pending/manifest.sig"
echo new > "$root/pkg/readme.txt"
echo data > "$root/pkg/sub/data.txt"
(cd "$root/pkg" && zip -qr "$root/pending/v1.0.1.zip" .) || fail "zip"
rm -rf "$root/pkg"

# the launcher prints each splash status line; xvfb-run's own exit code is not used (its clean-up can fail)
run() { LANG=C.UTF-8 timeout 60 xvfb-run -a mono "$root/ZalbeTix.Launcher.exe" > "$root/out.txt" 2>&1; }

# 1) ready update
run
cat "$root/out.txt"
grep -q "başlatılamadı" "$root/out.txt" || fail "no 'could not be started' report"
[ "$(cat "$root/app/readme.txt")" = new ] || fail "app/readme.txt not overwritten"
[ "$(cat "$root/app/sub/data.txt")" = data ] || fail "app/sub/data.txt not extracted"
[ -f "$root/app/old/keep.txt" ] || fail "app/old/keep.txt lost"
[ "$(cat "$root/version.txt")" = 1.0.1 ] || fail "version.txt is '$(cat "$root/version.txt")'"
[ -d "$root/pending" ] && [ -z "$(ls -A "$root/pending")" ] || fail "pending not empty"

# 2) nothing pending: nothing changes
before=$(cd "$root" && find . -path ./out.txt -prune -o -type f -print0 | sort -z | xargs -0 sha256sum)
run
grep -q "başlatılamadı" "$root/out.txt" || fail "second run: no 'could not be started' report"
grep -q "kuruluyor" "$root/out.txt" && fail "second run installed something"
after=$(cd "$root" && find . -path ./out.txt -prune -o -type f -print0 | sort -z | xargs -0 sha256sum)
[ "$before" = "$after" ] || fail "files changed with nothing pending"

# 3) a newer version at launcher.json's UpdateUrl
echo '{ "version": "2.0.0" }' > "$srv/manifest"
echo sig2 > "$srv/manifest.sig"
mkdir "$srv/pkg" && echo v2 > "$srv/pkg/readme.txt"
(cd "$srv/pkg" && zip -qr "$srv/v2.0.0.zip" .) && rm -rf "$srv/pkg" || fail "zip v2"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$srv" >/dev/null 2>&1 &
http=$!
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
echo "{\"UpdateUrl\": \"http://127.0.0.1:$port/\"}" > "$root/launcher.json"
run
cat "$root/out.txt"
grep -q "Sürüm 2.0.0 indiriliyor" "$root/out.txt" || fail "no download report"
[ "$(echo $(ls -A "$root/pending"))" = "manifest.json manifest.sig v2.0.0.zip" ] || fail "pending holds: $(ls -A "$root/pending")"
cmp -s "$srv/v2.0.0.zip" "$root/pending/v2.0.0.zip" || fail "downloaded zip differs"
[ "$(cat "$root/version.txt")" = 1.0.1 ] || fail "download changed version.txt"
run
grep -q "indiriliyor" "$root/out.txt" && fail "2.0.0 fetched again"
[ "$(cat "$root/version.txt")" = 2.0.0 ] || fail "2.0.0 not installed: version.txt is '$(cat "$root/version.txt")'"
[ "$(cat "$root/app/readme.txt")" = v2 ] || fail "app/readme.txt is not v2"
[ -z "$(ls -A "$root/pending")" ] || fail "pending not empty after installing 2.0.0"

# the update server gone (closed port): reported, nothing changes
kill "$http"; wait "$http" 2>/dev/null; http=
before=$(cd "$root" && find . -path ./out.txt -prune -o -type f -print0 | sort -z | xargs -0 sha256sum)
run
grep -q "indirilemedi" "$root/out.txt" || fail "unreachable UpdateUrl not reported"
after=$(cd "$root" && find . -path ./out.txt -prune -o -type f -print0 | sort -z | xargs -0 sha256sum)
[ "$before" = "$after" ] || fail "files changed with the update server gone"

echo "PASS launcher-check"
