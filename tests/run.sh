#!/bin/sh
# Builds everything, starts the device stand-in, runs every test under Xvfb, stops the stand-in.
cd "$(dirname "$0")/.." || exit 1
dotnet build Modbus.slnx || exit 1
/usr/bin/python3 stubs/device.py tcp 5020 &
device=$!
sleep 1
xvfb-run -a dotnet test tests --no-build
result=$?
kill $device
exit $result
