#!/bin/sh
# Builds everything, starts the device stand-ins (Modbus TCP on 127.0.0.1:5020, RTU and ASCII on
# the device ends of socat's pty pairs /tmp/modbus-rtu and /tmp/modbus-ascii), runs every test
# under Xvfb with the pty library preloaded, stops the stand-ins.
cd "$(dirname "$0")/.." || exit 1
dotnet build Modbus.slnx || exit 1
gcc -shared -fPIC -o stubs/bin/ptyserial.so stubs/ptyserial.c -ldl || exit 1
/usr/bin/python3 stubs/device.py tcp 5020 &
pids=$!
for kind in rtu ascii; do
    socat pty,raw,echo=0,link=/tmp/modbus-$kind pty,raw,echo=0,link=/tmp/modbus-$kind-device &
    pids="$pids $!"
    sleep 0.5
    /usr/bin/python3 stubs/device.py $kind /tmp/modbus-$kind-device &
    pids="$pids $!"
done
sleep 1
# -noreset: a loaded Xvfb that resets when a client leaves refuses the next one meanwhile.
LD_PRELOAD=$PWD/stubs/bin/ptyserial.so xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test tests --no-build
result=$?
kill $pids
exit $result
