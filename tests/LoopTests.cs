/*
 * Runs the Modbus polling loop end to end against a device on the local machine, over TCP and over
 * serial ptys, and checks the host registers and status records it leaves. Each test builds a
 * connection with Connection and appends functions with Addfunction in the order their statuses
 * are later indexed. It then starts the loop and polls the shared Modbuserror through Waitfor.
 * Runonce and the stop waits make sure no loop thread outlives its test. Some tests act as the
 * device through a TcpListener, so they control when and what it replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Modbus;
using Plugininterface;
using Xunit;
using static Modbus.MyModbus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Parallel runs are off for the whole assembly because these tests share the fixed device port,
/// the serial ptys and the redirected Console.Out.
/// </summary>
public class LoopTests
{
    // The README's test command starts the device stand-in here.
    public const int Deviceport = 5020;

    /// <summary>
    /// UC serves as both the interface's host and the entry; serial tests keep these TCP settings
    /// and set Serialdetails on top.
    /// </summary>
    internal static ModbusConnection Connection(Entry UC, ModbusConnection.ConnectionType type)
    {
        ModbusConnection conn = new ModbusConnection("test", new Modbusinterface(UC), UC);
        conn.Type = type;
        conn.TCPdetails.IPaddress = "127.0.0.1";
        conn.TCPdetails.Portnumber = Deviceport;
        return conn;
    }

    /// <summary>
    /// The function's position in Functions is the index its status later takes in Functionerrors,
    /// which the asserts rely on.
    /// </summary>
    internal static void Addfunction(ModbusConnection conn, ModbusConnection.FunctionType type, int start, int count, int ucstart)
    {
        ModbusConnection.ModbusFunction function = new ModbusConnection.ModbusFunction(type.ToString());
        function.Functiontype = type;
        function.Slaveaddress = 1;
        function.Startregister = start;
        function.Registercount = count;
        function.UCCNCstartregister = ucstart;
        conn.Functions.Add(function);
    }

    internal static void Waitfor(Func<bool> condition)
    {
        // Polls every 10 ms for at most 500 passes, about five seconds, pumping window messages
        // each pass; the final Assert rechecks, so a timeout fails the test rather than passing.
        for (int i = 0; i < 500 && condition() == false; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    // Runs the loop until every function has run once, then stops it.
    internal static void Runonce(ModbusConnection conn)
    {
        Modloop loop = conn.Modloopinst;
        loop.Startloop();
        // Ends once there is one status per function and each starts with Type:, the form a
        // completed call leaves, rather than Loop waiting...
        Waitfor(() => loop.MError.Functionerrors.Count == conn.Functions.Count
            && loop.MError.Functionerrors.TrueForAll(f => f.Functionerrorstring.StartsWith("Type:")));
        loop.Stoploop();
        // Waiting for running to drop keeps this loop from touching the device or host registers
        // during the next test.
        Waitfor(() => loop.running == false);
    }

    internal static ushort Register(Entry UC, int register)
    {
        ushort value;
        Assert.True(UC.Getmodbusregister(register, out value));
        return value;
    }

    [Fact]
    public void Tcp_loop_moves_values_both_ways_for_all_eight_functions()
    {
        Entry UC = new Entry();
        // Hosts 100 to 107 feed the writes: 11, 22, 33 to device registers 10 to 12, 44 to 13, 0,
        // 5, 1 to coils 20 to 22, and 7 to coil 23.
        ushort[] host = { 11, 22, 33, 44, 0, 5, 1, 7 };
        for (int i = 0; i < host.Length; i++)
        {
            UC.Setmodbusregister(100 + i, host[i]);
        }
        ModbusConnection conn = Connection(UC, ModbusConnection.ConnectionType.IP);
        Addfunction(conn, ModbusConnection.FunctionType.Write_MultiplyRegisters, 10, 3, 100);
        Addfunction(conn, ModbusConnection.FunctionType.Write_SingleRegister, 13, 1, 103);
        Addfunction(conn, ModbusConnection.FunctionType.Write_MultiplyCoils, 20, 3, 104);
        Addfunction(conn, ModbusConnection.FunctionType.Write_SingleCoil, 23, 1, 107);
        Addfunction(conn, ModbusConnection.FunctionType.Read_HoldingRegisters, 10, 4, 200);
        Addfunction(conn, ModbusConnection.FunctionType.Read_Coils, 20, 4, 210);
        Addfunction(conn, ModbusConnection.FunctionType.Read_InputRegisters, 5, 3, 220);
        Addfunction(conn, ModbusConnection.FunctionType.Read_Inputs, 4, 3, 230);

        Runonce(conn);

        // Read back at 200, 210, 220 and 230: 11, 22, 33, 44, then coils 0, 1, 1, 1 since nonzero
        // host values were written as on, then inputs 5, 6, 7 and 0, 1, 0; the zeros between show
        // no read fills more registers than its count.
        ushort[] expected = { 11, 22, 33, 44, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 0, 0, 0, 0, 0, 0, 5, 6, 7, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0 };
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.Equal(expected[i], Register(UC, 200 + i));
        }
        Modbuserror error = conn.Modloopinst.MError;
        Assert.Equal(0, error.Connectionerrorcode);
        // The third function's status echoes its call, with host values 0, 5, 1 shown as coil
        // states 0, 1, 1.
        Assert.Equal("WriteMultipleCoils: Slave:1 ModRegStart:20 Modregcount:3 UCRegStart:104", error.Functionerrors[2].Line1);
        Assert.Equal("Values:0, 1, 1, ", error.Functionerrors[2].Line2);
        Assert.Equal("Value:1", error.Functionerrors[3].Line2);
        Assert.Equal("ReadHoldingRegisters: Slave:1 ModRegStart:10 Modregcount:4 UCRegStart:200", error.Functionerrors[4].Line1);
        Assert.Equal("Values:11, 22, 33, 44, ", error.Functionerrors[4].Line2);
        Assert.StartsWith("Type:Read_HoldingRegisters,Start:10,Count:4,Slave:1,UCreg:200,Resp.:", error.Functionerrors[4].Functionerrorstring);
        // Code 0 on both the connection and the function marks a call that succeeded.
        Assert.Equal(0, error.Functionerrors[4].Functionerrorcode);
    }

    // The README's test command links each serial device stand-in's pty pair here.
    [Theory]
    [InlineData(ModbusConnection.ConnectionType.RTU, "/tmp/modbus-rtu")]
    [InlineData(ModbusConnection.ConnectionType.ASCII, "/tmp/modbus-ascii")]
    public void Serial_loop_writes_to_and_reads_from_the_device(ModbusConnection.ConnectionType type, string comport)
    {
        Entry UC = new Entry();
        // 1234 feeds the single register and the first coil, 1 the second coil, so 1234 comes back
        // at 200 and on coils at 201 and 202.
        UC.Setmodbusregister(100, 1234);
        UC.Setmodbusregister(101, 1);
        ModbusConnection conn = Connection(UC, type);
        conn.Serialdetails.Comport = comport;
        conn.Serialdetails.RS485mode = true;
        Addfunction(conn, ModbusConnection.FunctionType.Write_SingleRegister, 50, 1, 100);
        Addfunction(conn, ModbusConnection.FunctionType.Write_MultiplyCoils, 50, 2, 100);
        Addfunction(conn, ModbusConnection.FunctionType.Read_HoldingRegisters, 50, 1, 200);
        Addfunction(conn, ModbusConnection.FunctionType.Read_Coils, 50, 2, 201);
        Addfunction(conn, ModbusConnection.FunctionType.Read_InputRegisters, 7, 1, 203);
        // The final assert shows the run turns this slave address of 0 into 1.
        conn.Functions[4].Slaveaddress = 0;

        Runonce(conn);

        Assert.Equal(1234, Register(UC, 200));
        Assert.Equal(1, Register(UC, 201));
        Assert.Equal(1, Register(UC, 202));
        Assert.Equal(7, Register(UC, 203));
        Assert.Equal(1, conn.Functions[4].Slaveaddress);
    }

    [Fact]
    public void Stoploop_after_a_good_run_closes_the_link_and_writes_nothing_the_host_cannot_give()
    {
        Entry UC = new Entry();
        ModbusConnection conn = Connection(UC, ModbusConnection.ConnectionType.IP);
        // Host register 70000 is one the host cannot give; the function still reports code 0 with
        // Line1 left empty.
        Addfunction(conn, ModbusConnection.FunctionType.Write_SingleRegister, 30, 1, 70000);
        conn.Modloopinst.Startloop();
        Waitfor(() => conn.Modloopinst.running == true && conn.Modloopinst.MError.Connectionerrorstring == "Connection OK");
        Waitfor(() => conn.Modloopinst.MError.Functionerrors[0].Functionerrorcode == 0);
        Assert.Equal("", conn.Modloopinst.MError.Functionerrors[0].Line1);

        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
    }

    [Fact]
    public void A_device_that_cannot_be_reached_leaves_the_loop_waiting_until_Stoploop()
    {
        Entry UC = new Entry();
        ModbusConnection conn = Connection(UC, ModbusConnection.ConnectionType.IP);
        // Nothing answers at this port, so the loop reports connection code 1 and marks its
        // function Loop waiting...
        conn.TCPdetails.Portnumber = Deviceport + 9;
        Addfunction(conn, ModbusConnection.FunctionType.Read_Coils, 0, 1, 0);
        Modbuserror error = conn.Modloopinst.MError;
        conn.Modloopinst.Startloop();
        Waitfor(() => error.Functionerrors.Count == 1 && error.Functionerrors[0].Functionerrorstring == "Loop waiting...");
        Assert.Equal(1, error.Connectionerrorcode);
        Assert.NotEqual("", error.Connectionerrorstring);

        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
        // The status stays empty 100 ms after being cleared, which shows the stopped loop no
        // longer retries or writes statuses.
        error.Functionerrors[0].Functionerrorstring = "";
        Thread.Sleep(100);
        Assert.Equal("", error.Functionerrors[0].Functionerrorstring);
    }

    // Starts a loop that reads one holding register from device, and takes its first request there.
    private static ModbusConnection Startwithdevice(TcpListener device, byte[] request, out NetworkStream stream)
    {
        device.Start();
        ModbusConnection conn = Connection(new Entry(), ModbusConnection.ConnectionType.IP);
        // Port 0 lets the system pick a free port, and the connection follows whatever port the
        // listener got.
        conn.TCPdetails.Portnumber = ((IPEndPoint)device.LocalEndpoint).Port;
        Addfunction(conn, ModbusConnection.FunctionType.Read_HoldingRegisters, 0, 1, 0);
        conn.Modloopinst.Startloop();
        // This blocks until the loop connects; 12 bytes is a whole Modbus TCP read request, a
        // 7-byte header plus function, start and count.
        stream = device.AcceptTcpClient().GetStream();
        Assert.Equal(12, stream.Read(request, 0, 12));
        return conn;
    }

    [Fact]
    public void Killloop_aborts_a_loop_that_Stoploop_does_not_end()
    {
        // A device that takes the request and answers only after the loop was killed.
        TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        byte[] request = new byte[12];
        NetworkStream stream;
        ModbusConnection conn = Startwithdevice(device, request, out stream);
        conn.Modloopinst.Stoploop();
        Thread.Sleep(300);
        // The loop is still blocked on the missing reply, so Stoploop alone has not ended it after
        // 300 ms.
        Assert.True(conn.Modloopinst.running);

        conn.Modloopinst.Killloop();
        Thread.Sleep(100);
        // The late reply echoes the transaction id, then protocol 0, length 5, unit 1, function 3,
        // byte count 2 and value 7; Line1 staying empty shows the killed loop never handled it.
        stream.Write(new byte[] { request[0], request[1], 0, 0, 0, 5, 1, 3, 2, 0, 7 }, 0, 11);
        Thread.Sleep(300);
        Assert.Equal("", conn.Modloopinst.MError.Functionerrors[0].Line1);
        device.Stop();
    }

    [Fact]
    public void An_exception_reply_marks_every_function_waiting_and_shows_the_error()
    {
        Entry UC = new Entry();
        ModbusConnection conn = Connection(UC, ModbusConnection.ConnectionType.IP);
        Addfunction(conn, ModbusConnection.FunctionType.Read_InputRegisters, 5, 1, 0);
        // Holding register 5000 draws an exception reply with code 2, failing the whole cycle, so
        // both functions show Loop waiting... and connection code 1.
        Addfunction(conn, ModbusConnection.FunctionType.Read_HoldingRegisters, 5000, 1, 0);
        Modbuserror error = conn.Modloopinst.MError;
        conn.Modloopinst.Startloop();
        Waitfor(() => error.Connectionerrorcode == 1 && error.Functionerrors[0].Functionerrorstring == "Loop waiting...");
        Assert.Contains("exception code 2", error.Connectionerrorstring);
        Assert.Equal("Loop waiting...", error.Functionerrors[1].Functionerrorstring);
        // The link is opened anew, so the next cycle's good function still runs.
        Waitfor(() => error.Functionerrors[0].Functionerrorcode == 0);
        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
    }

    [Fact]
    public void A_failed_call_closes_the_old_link_before_it_opens_a_new_one()
    {
        TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        byte[] request = new byte[12];
        NetworkStream first;
        ModbusConnection conn = Startwithdevice(device, request, out first);
        // Exception reply: 0x83 is function 3 with its top bit set, then code 2; length 3 covers
        // unit, function and code.
        first.Write(new byte[] { request[0], request[1], 0, 0, 0, 3, 1, 0x83, 2 }, 0, 9);
        TcpClient second = device.AcceptTcpClient();
        first.ReadTimeout = 2000;
        // Reading 0 bytes means end of stream, so the loop closed the first link; the timeout
        // makes the read throw rather than hang if it stays open.
        Assert.Equal(0, first.Read(request, 0, 12));

        device.Stop();
        second.Close();
        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
    }

    [DllImport("libc")]
    private static extern int readlink(string path, byte[] buffer, int size);

    private static string Linktarget(string path)
    {
        byte[] buffer = new byte[256];
        // readlink gives the byte count with no closing zero, or a negative value on failure,
        // which becomes an empty string; targets past 256 bytes are cut short.
        int length = readlink(path, buffer, buffer.Length);
        return length < 0 ? "" : Encoding.ASCII.GetString(buffer, 0, length);
    }

    // How many of this process's open files are the pty that comport links to.
    private static int Openports(string comport)
    {
        string pty = Linktarget(comport);
        int count = 0;
        // Each entry is a link to what that descriptor has open, so matching the pty path counts
        // this process's handles on it.
        foreach (string fd in Directory.GetFileSystemEntries("/proc/self/fd"))
        {
            if (Linktarget(fd) == pty)
            {
                count++;
            }
        }
        return count;
    }

    [Fact]
    public void A_new_start_or_a_failed_serial_call_frees_the_old_port_before_it_opens_it_again()
    {
        Entry UC = new Entry();
        ModbusConnection conn = Connection(UC, ModbusConnection.ConnectionType.RTU);
        conn.Serialdetails.Comport = "/tmp/modbus-rtu";
        Addfunction(conn, ModbusConnection.FunctionType.Read_InputRegisters, 7, 1, 0);
        Modbuserror error = conn.Modloopinst.MError;
        conn.Modloopinst.Startloop();
        Waitfor(() => error.Functionerrors.Count == 1 && error.Functionerrors[0].Functionerrorstring.StartsWith("Type:"));
        // Keeping this object lets the next wait tell the restarted loop's fresh status from the
        // old one.
        ModbusFunctionError first = error.Functionerrors[0];
        conn.Modloopinst.Startloop();
        Waitfor(() => error.Functionerrors.Count == 1 && error.Functionerrors[0] != first && error.Functionerrors[0].Functionerrorstring.StartsWith("Type:"));
        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
        // A count of 0 after two starts and a stop shows no earlier open of the port was left
        // behind.
        Assert.Equal(0, Openports("/tmp/modbus-rtu"));

        Addfunction(conn, ModbusConnection.FunctionType.Read_HoldingRegisters, 5000, 1, 0);
        conn.Modloopinst.Startloop();
        // Register 5000 draws an exception every cycle, so the port is dropped and reopened
        // repeatedly before the count is checked again.
        Waitfor(() => error.Functionerrors.Count == 2 && error.Functionerrors[1].Functionerrorstring == "Loop waiting...");
        Waitfor(() => error.Functionerrors[0].Functionerrorcode == 0);
        conn.Modloopinst.Stoploop();
        Waitfor(() => conn.Modloopinst.running == false);
        Assert.Equal(0, Openports("/tmp/modbus-rtu"));
    }

    [Fact]
    public void Console_mode_prints_the_times_only_without_an_Entry()
    {
        Entry UC = new Entry();
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Output is captured to see whether the loop prints; the finally restores it for other
        // tests.
        Console.SetOut(output);
        try
        {
            ModbusConnection plugin = Connection(UC, ModbusConnection.ConnectionType.IP);
            Addfunction(plugin, ModbusConnection.FunctionType.Read_Inputs, 0, 2, 0);
            Runonce(plugin);
            Assert.Equal("", output.ToString());

            // A null Entry switches console mode on; this connection shares the first one's
            // function object.
            ModbusConnection consolemode = new ModbusConnection("console", new Modbusinterface(UC), null);
            consolemode.TCPdetails.Portnumber = Deviceport;
            consolemode.Functions.Add(plugin.Functions[0]);
            Runonce(consolemode);
            // Two time: prints show console mode writing timings, while the run above with an
            // Entry printed nothing.
            Assert.StartsWith("time: time: ", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
