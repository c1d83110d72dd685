#!/bin/sh
# Puts the macOS stand-ins where the agent's code looks for them (run as root).
set -e
here=$(cd "$(dirname "$0")" && pwd)
install -m 755 "$here/open" /usr/bin/open
install -d "/Applications/BlueSkyPlan4.app/Contents/MacOS" "/Users/Shared"
install -m 755 "$here/BlueSkyPlan4" "/Applications/BlueSkyPlan4.app/Contents/MacOS/BlueSkyPlan4"
install -d "/Applications/Google Chrome.app/Contents/MacOS"
install -m 755 "$here/GoogleChrome" "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome"
install -d "/Applications/ACTEON/AVAM/AVAM.app/Contents/MacOS" "/Applications/SOPRO Capture/SOPRO Capture.app/Contents/MacOS" \
    "/Applications/VideoGlide/VideoGlide Capture.app/Contents/MacOS"
install -m 755 "$here/AVAM" "/Applications/ACTEON/AVAM/AVAM.app/Contents/MacOS/AVAM"
install -m 755 "$here/SOPROCapture" "/Applications/SOPRO Capture/SOPRO Capture.app/Contents/MacOS/SOPRO Capture"
install -m 755 "$here/VideoGlideCapture" "/Applications/VideoGlide/VideoGlide Capture.app/Contents/MacOS/VideoGlide Capture"
offline="/Users/Shared/Acquisition Agent/Offline"
install -d "$offline/App_Data"
sed "s|@WEB@|$(cd "$here/../../004_Source/src/GalneZo.Web" && pwd)|g" "$here/Offline" > "$offline/Offline"
chmod 755 "$offline/Offline"
if [ ! -f "$offline/Offline.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost -days 3650 -keyout "$offline/offline.key" -out "$offline/offline.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$offline/offline.key" -in "$offline/offline.crt" -out "$offline/Offline.pfx" -passout pass:offline
    rm "$offline/offline.key" "$offline/offline.crt"
fi
