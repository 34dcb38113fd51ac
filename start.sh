#!/bin/bash
# Starts CMemberCash with its stand-ins: the broker, the server stand-in and a two-screen Xvfb
# (stubs/services.sh), then the program under Mono on DISPLAY :99. Lines typed here go to the
# page console of the Chromium stand-in, e.g. CMonitorScale.getComNameList()
set -e
cd "$(dirname "$0")"
bash stubs/services.sh
dotnet build CMemberCash/CMemberCash.csproj -v q -nologo
cd CMemberCash/bin/Debug/net48
DISPLAY=:99 MONO_IOMAP=all exec mono CMemberCash.exe
