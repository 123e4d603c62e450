#!/usr/bin/env bash
# Installs what the reading jobs need when missing: Debian's chromium and chromium-driver
# (/usr/bin/chromedriver, so Selenium Manager is never needed), libjs-jquery, which the portal
# stand-in in stubs/ serves to its login page, and sqlite3 for the README's import example.
set -euo pipefail
if ! command -v chromedriver >/dev/null 2>&1 || ! command -v chromium >/dev/null 2>&1 \
   || ! command -v sqlite3 >/dev/null 2>&1 || [ ! -f /usr/share/javascript/jquery/jquery.min.js ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium chromium-driver libjs-jquery sqlite3 >/dev/null
fi
