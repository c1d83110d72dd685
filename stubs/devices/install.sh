#!/bin/sh
# Builds the device SDK stand-ins and puts each where the agent's DllImport name finds it (run as root).
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -Wall -o /usr/local/lib/Didapi "$here/didapi.c"
gcc -shared -fPIC -O2 -Wall -o /usr/local/lib/libioxrayusb.so "$here/ioxrayusb.c"
gcc -shared -fPIC -O2 -Wall -pthread -o /usr/local/lib/libFusionMacWrapper.so "$here/fusion.c"
gcc -shared -fPIC -O2 -Wall -o /usr/local/lib/libPmBridge "$here/pmbridge.c"
install -d /System/Library/Frameworks/QuartzCore.framework
gcc -shared -fPIC -O2 -Wall -o /System/Library/Frameworks/QuartzCore.framework/QuartzCore "$here/quartzcore.c"
ldconfig
