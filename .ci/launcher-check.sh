#!/usr/bin/env bash
# Runs the built launcher under Mono + Xvfb in a temporary install root, twice:
# 1) with a ready update in pending/: the zip lands in app/, version.txt is the new version, pending/ is empty,
#    and it reports that the program could not be started (there is no program here);
# 2) with nothing pending: no file changes.
# Usage: bash .ci/launcher-check.sh path/to/ZalbeTix.Launcher.exe
set -uo pipefail
exe="$(realpath "${1:?usage: launcher-check.sh path/to/ZalbeTix.Launcher.exe}")"
root="$(mktemp -d)"
trap 'rm -rf "$root"' EXIT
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

echo "PASS launcher-check"
