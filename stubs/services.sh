#!/bin/bash
# Starts the stand-ins the program and its tests need (run as root): Debian's mosquitto as the
# MQTT broker on 127.0.0.1:1883, the server stand-in (stubs/server/setup.sh) and Xvfb :99 with two
# screens joined by +xinerama for the second-screen window, with openbox to place and maximise
# windows.
set -e
here=$(cd "$(dirname "$0")" && pwd)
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
