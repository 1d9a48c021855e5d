"""Stand-in for a Modbus device: one slave that answers any slave address, with coils, discrete
inputs, holding and input registers from address 0, served with Debian's python3-pymodbus.
Discrete input i is i % 2 and input register i is i; coils and holding registers start at 0.
Run: /usr/bin/python3 stubs/device.py [tcp [PORT] | rtu DEVICE | ascii DEVICE]"""
import sys
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusSlaveContext, ModbusServerContext
from pymodbus.server import StartTcpServer, StartSerialServer
from pymodbus.transaction import ModbusAsciiFramer, ModbusRtuFramer

size = 1000
slave = ModbusSlaveContext(
    co=ModbusSequentialDataBlock(0, [0] * size),
    di=ModbusSequentialDataBlock(0, [i % 2 for i in range(size)]),
    hr=ModbusSequentialDataBlock(0, [0] * size),
    ir=ModbusSequentialDataBlock(0, list(range(size))),
    zero_mode=True)
context = ModbusServerContext(slaves=slave, single=True)
kind = sys.argv[1] if len(sys.argv) > 1 else "tcp"
if kind == "tcp":
    StartTcpServer(context=context, address=("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 502))
else:
    StartSerialServer(context=context, port=sys.argv[2], baudrate=9600,
                      framer=ModbusRtuFramer if kind == "rtu" else ModbusAsciiFramer)
