#!/bin/bash
# Starts the stand-ins the program and its tests need (run as root): Debian's mosquitto as the
# MQTT broker on 127.0.0.1:1883, the server stand-in (stubs/server/setup.sh) and Xvfb :99 with two
# screens joined by +xinerama for the second-screen window, with openbox to place and maximise
# windows. On a new machine it first installs the Debian packages all of this needs.
set -e
here=$(cd "$(dirname "$0")" && pwd)
for c in mono Xvfb xvfb-run xauth openbox mosquitto mosquitto_pub socat espeak-ng lame openssl curl \
        cert-sync make gcc; do
    if ! command -v $c >/dev/null; then
        export DEBIAN_FRONTEND=noninteractive
        apt-get update -q
        apt-get install -y -q mono-complete libgdiplus xvfb xauth openbox mosquitto mosquitto-clients \
            socat espeak-ng lame openssl curl ca-certificates-mono make gcc
        break
    fi
done
if ! pgrep -x mosquitto >/dev/null; then
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > /tmp/cmembercash-mosquitto.conf
    mosquitto -d -c /tmp/cmembercash-mosquitto.conf
fi
bash "$here/server/setup.sh"
if ! pgrep -f "Xvfb :99" >/dev/null; then
    setsid Xvfb :99 -screen 0 1366x768x24 -screen 1 1024x768x24 +xinerama >/dev/null 2>&1 < /dev/null &
    sleep 1
    DISPLAY=:99 setsid openbox >/dev/null 2>&1 < /dev/null &
fi
