#!/usr/bin/env bash
# Lets Playwright use Debian's Chromium (apt-get install chromium): links /usr/bin/chromium where Playwright
# looks for its own headless shell, so that no browser is downloaded. Run after the build.
#   usage: tools/link-chromium.sh [build output folder, default bin/Debug/net10.0]
set -euo pipefail
out="${1:-bin/Debug/net10.0}"
base="${PLAYWRIGHT_BROWSERS_PATH:-${HOME:-/root}/.cache/ms-playwright}"
rev=$(python3 -c 'import json,sys; print([b["revision"] for b in json.load(open(sys.argv[1]))["browsers"] if b["name"] == "chromium-headless-shell"][0])' "$out/.playwright/package/browsers.json")
mkdir -p "$base/chromium_headless_shell-$rev/chrome-headless-shell-linux64"
ln -sf /usr/bin/chromium "$base/chromium_headless_shell-$rev/chrome-headless-shell-linux64/chrome-headless-shell"
