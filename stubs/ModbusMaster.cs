// Stand-in for NModbus4's masters (namespace Modbus.Device), which no registry here serves: own
// code with only the members that Modloop calls. The request building and reply checking are
// shared; each master frames the requests for its own link.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    public class ModbusTransport
    {
        /// <summary>
        /// Starts at 0 here, so a failed exchange is not tried again unless the caller sets
        /// Retries; NModbus4's transport starts at 3.
        /// </summary>
        public int Retries;
    }

    /// <summary>
    /// Thrown when the slave answers with a Modbus exception reply; it is not retried.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(string message) : base(message)
        {
        }
    }

    public abstract class ModbusMaster : IDisposable
    {
        public ModbusTransport Transport = new ModbusTransport();

        /// <summary>
        /// Sends the request (function code and data) to the slave and returns the reply's
        /// function code and data.
        /// </summary>
        protected abstract byte[] Exchange(byte slave, byte[] request);

        public abstract void Dispose();

        /// <summary>
        /// Counts are not checked in this stub: NModbus4 throws ArgumentException for a coil or
        /// input count outside 1 to 2000, or a register count outside 1 to 125, while this sends
        /// any count.
        /// </summary>
        public bool[] ReadCoils(byte slave, ushort start, ushort count)
        {
            return Readbits(slave, 1, start, count);
        }

        public bool[] ReadInputs(byte slave, ushort start, ushort count)
        {
            return Readbits(slave, 2, start, count);
        }

        public ushort[] ReadHoldingRegisters(byte slave, ushort start, ushort count)
        {
            return Readregisters(slave, 3, start, count);
        }

        public ushort[] ReadInputRegisters(byte slave, ushort start, ushort count)
        {
            return Readregisters(slave, 4, start, count);
        }

        public void WriteSingleCoil(byte slave, ushort address, bool value)
        {
            Execute(slave, Request(5, address, value == true ? 0xFF00 : 0, null), 5);
        }

        public void WriteSingleRegister(byte slave, ushort address, ushort value)
        {
            Execute(slave, Request(6, address, value, null), 5);
        }

        /// <summary>
        /// A null values array fails here with NullReferenceException; NModbus4 checks the data
        /// first and throws ArgumentNullException.
        /// </summary>
        public void WriteMultipleCoils(byte slave, ushort start, bool[] values)
        {
            byte[] data = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == true)
                {
                    data[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            Execute(slave, Request(15, start, values.Length, data), 5);
        }

        public void WriteMultipleRegisters(byte slave, ushort start, ushort[] values)
        {
            byte[] data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                data[2 * i] = (byte)(values[i] >> 8);
                data[2 * i + 1] = (byte)values[i];
            }
            Execute(slave, Request(16, start, values.Length, data), 5);
        }

        private bool[] Readbits(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Execute(slave, Request(function, start, count, null), 2 + (count + 7) / 8);
            bool[] values = new bool[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = (reply[2 + i / 8] & (1 << (i % 8))) != 0;
            }
            return values;
        }

        private ushort[] Readregisters(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = Execute(slave, Request(function, start, count, null), 2 + 2 * count);
            ushort[] values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = (ushort)(reply[2 + 2 * i] << 8 | reply[3 + 2 * i]);
            }
            return values;
        }

        /// <summary>
        /// Function code, address and value (or count), then the byte count and data if any.
        /// </summary>
        private static byte[] Request(byte function, int address, int value, byte[] data)
        {
            int length = data == null ? 5 : 6 + data.Length;
            byte[] request = new byte[length];
            request[0] = function;
            request[1] = (byte)(address >> 8);
            request[2] = (byte)address;
            request[3] = (byte)(value >> 8);
            request[4] = (byte)value;
            if (data != null)
            {
                request[5] = (byte)data.Length;
                Array.Copy(data, 0, request, 6, data.Length);
            }
            return request;
        }

        /// <summary>
        /// A read's reply holds its byte count and data; a write's echoes the address and value or
        /// count. A missing or bad reply is tried again Transport.Retries more times.
        /// </summary>
        private byte[] Execute(byte slave, byte[] request, int replylength)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    byte[] reply = Exchange(slave, request);
                    if (reply.Length == 2 && reply[0] == (request[0] | 0x80))
                    {
                        throw new SlaveException("Slave " + slave + " answered function " + request[0] + " with exception code " + reply[1]);
                    }
                    bool ok = reply.Length == replylength && reply[0] == request[0];
                    for (int i = 1; ok == true && i < 5 && request[0] > 4; i++)
                    {
                        ok = reply[i] == request[i];
                    }
                    if (ok == false || (request[0] <= 4 && reply[1] != replylength - 2))
                    {
                        throw new IOException("Bad reply from slave " + slave + " to function " + request[0]);
                    }
                    return reply;
                }
                catch (Exception e) when (!(e is SlaveException) && tries < Transport.Retries)
                {
                }
            }
        }

        /// <summary>
        /// Reads exactly count bytes; a closed link throws.
        /// </summary>
        protected static byte[] Readfully(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    throw new IOException("The link was closed");
                }
                done += n;
            }
            return buffer;
        }
    }

    /// <summary>
    /// Modbus TCP: each request goes out behind an MBAP header (transaction id, protocol 0,
    /// length, unit id).
    /// </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        private TcpClient client;
        private ushort transaction;

        public static ModbusIpMaster CreateIp(TcpClient client)
        {
            ModbusIpMaster master = new ModbusIpMaster();
            master.client = client;
            return master;
        }

        protected override byte[] Exchange(byte slave, byte[] request)
        {
            transaction++;
            NetworkStream stream = client.GetStream();
            byte[] frame = new byte[7 + request.Length];
            frame[0] = (byte)(transaction >> 8);
            frame[1] = (byte)transaction;
            frame[4] = (byte)((request.Length + 1) >> 8);
            frame[5] = (byte)(request.Length + 1);
            frame[6] = slave;
            Array.Copy(request, 0, frame, 7, request.Length);
            stream.Write(frame, 0, frame.Length);

            byte[] header = Readfully(stream, 7);
            int length = header[4] << 8 | header[5];
            if ((header[0] << 8 | header[1]) != transaction || header[2] != 0 || header[3] != 0 || header[6] != slave || length < 2)
            {
                throw new IOException("Bad MBAP header from slave " + slave);
            }
            return Readfully(stream, length - 1);
        }

        public override void Dispose()
        {
            client.Close();
        }
    }

    /// <summary>
    /// Modbus RTU (slave address, request, CRC-16 low byte first) or Modbus ASCII (':', hex digits
    /// of slave address, request and LRC, CR LF) on a serial port; the reply must come within the
    /// port's ReadTimeout.
    /// </summary>
    public class ModbusSerialMaster : ModbusMaster
    {
        private SerialPort port;
        private bool ascii;

        public static ModbusSerialMaster CreateRtu(SerialPort port)
        {
            ModbusSerialMaster master = new ModbusSerialMaster();
            master.port = port;
            return master;
        }

        public static ModbusSerialMaster CreateAscii(SerialPort port)
        {
            ModbusSerialMaster master = CreateRtu(port);
            master.ascii = true;
            return master;
        }

        protected override byte[] Exchange(byte slave, byte[] request)
        {
            byte[] frame = new byte[request.Length + 1];
            frame[0] = slave;
            Array.Copy(request, 0, frame, 1, request.Length);
            port.DiscardInBuffer();
            byte[] reply;
            if (ascii == true)
            {
                byte lrc = 0;
                foreach (byte b in frame)
                {
                    lrc -= b;
                }
                port.Write(":" + BitConverter.ToString(frame).Replace("-", "") + lrc.ToString("X2") + "\r\n");
                string text = port.ReadTo("\r\n");
                if (text.StartsWith(":") == false || text.Length < 7 || text.Length % 2 == 0)
                {
                    throw new IOException("Bad ASCII frame from slave " + slave);
                }
                reply = new byte[text.Length / 2];
                lrc = 0;
                for (int i = 0; i < reply.Length; i++)
                {
                    reply[i] = Convert.ToByte(text.Substring(1 + 2 * i, 2), 16);
                    lrc += reply[i];
                }
                if (lrc != 0)
                {
                    throw new IOException("Bad LRC from slave " + slave);
                }
                Array.Resize(ref reply, reply.Length - 1);
            }
            else
            {
                ushort crc = Crc(frame, frame.Length);
                port.Write(frame, 0, frame.Length);
                port.Write(new byte[] { (byte)crc, (byte)(crc >> 8) }, 0, 2);
                // Address, function code and its first byte tell how long the rest is.
                byte[] head = Readfully(port.BaseStream, 3);
                int rest = (head[1] & 0x80) != 0 ? 0 : head[1] <= 4 ? head[2] : 3;
                reply = new byte[3 + rest + 2];
                Array.Copy(head, reply, 3);
                Array.Copy(Readfully(port.BaseStream, rest + 2), 0, reply, 3, rest + 2);
                crc = Crc(reply, reply.Length - 2);
                if (reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8))
                {
                    throw new IOException("Bad CRC from slave " + slave);
                }
                Array.Resize(ref reply, reply.Length - 2);
            }
            if (reply[0] != slave)
            {
                throw new IOException("Reply from slave " + reply[0] + " instead of " + slave);
            }
            byte[] pdu = new byte[reply.Length - 1];
            Array.Copy(reply, 1, pdu, 0, pdu.Length);
            return pdu;
        }

        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public override void Dispose()
        {
            port.Close();
        }
    }
}
