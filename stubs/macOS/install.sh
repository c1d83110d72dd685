#!/bin/sh
# Puts the macOS stand-ins where the agent's code looks for them (run as root).
set -e
here=$(cd "$(dirname "$0")" && pwd)
install -m 755 "$here/open" /usr/bin/open
install -d "/Applications/BlueSkyPlan4.app/Contents/MacOS" "/Users/Shared"
install -m 755 "$here/BlueSkyPlan4" "/Applications/BlueSkyPlan4.app/Contents/MacOS/BlueSkyPlan4"
install -d "/Applications/Google Chrome.app/Contents/MacOS"
install -m 755 "$here/GoogleChrome" "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome"
