/*
 * Runs a list of Modbus functions from a connection profile on a background thread, over TCP, RTU
 * or ASCII, moving values between remote slaves and the register store reached through
 * conn.intface. Startloop launches Loop, which builds one status slot per configured function and
 * retries CreatePort until the link opens. It then runs the functions in order, pausing about
 * conn.Loopinterval milliseconds between passes. Each read or write times itself with the shared
 * Stopwatch and writes text into its slot in MError; on an exception it calls
 * HandleModbusexceptions, which reopens the port and flags every slot. Stoploop clears dorun so
 * the thread closes the port and exits, while Killloop aborts it instead.
 */
using System;
using Modbus.Device; // NModbus4 for
using System.IO.Ports; // also for com port handling
using static Modbus.MyModbus;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics; // for Stopwatch
using System.Windows.Forms;

// The loop that executes the defined function in the profile

namespace Modbus
{
    public class Modloop
    {
        /// <summary>
        /// Worker thread running Loop. Startloop makes a new Thread object each time because a .NET
        /// Thread that has finished or been aborted cannot be started again.
        /// </summary>
        private Thread Loopinstance; // thread
        /// <summary>
        /// Set by Startloop and cleared by Stoploop. Loop checks it while connecting, between
        /// passes and once per millisecond of the pause, so a stop during a pass takes effect only
        /// after that pass finishes.
        /// </summary>
        private bool dorun;
        /// <summary>
        /// True from just after the thread starts until Loop returns, on either the
        /// stop-while-connecting path or after Closeport, so polling it tells whether the port has
        /// been released.
        /// </summary>
        public bool running;
        /// <summary>
        /// When true, CreatePort closes any existing socket or serial port and opens a new one. It
        /// is cleared once that open succeeds. Loop and HandleModbusexceptions set it again to
        /// force a full reopen.
        /// </summary>
        private bool firstmakeport = true;
        /// <summary>
        /// Supplies addresses, serial settings, timeout, retry count, loop interval and the
        /// function list. CreatePort may also change the slave addresses of its functions.
        /// </summary>
        private ModbusConnection conn; // for the settings
        /// <summary>
        /// Only one transport pair is used, picked by conn.Type: TCPclient with TCPmaster for IP,
        /// and COMport with Serialmaster for RTU or ASCII.
        /// </summary>
        private ModbusIpMaster TCPmaster;
        private ModbusSerialMaster Serialmaster;
        private SerialPort COMport;
        private TcpClient TCPclient;
        /// <summary>
        /// Shared by every function method: each one resets and starts it, and Seterror reads
        /// Elapsed into the status text. Sharing relies on the function methods running one after
        /// another on the loop thread.
        /// </summary>
        private Stopwatch st = new Stopwatch();
        /// <summary>
        /// Only ever compared with null. When it is null, Writeconsole prints the timing lines to
        /// the console.
        /// </summary>
        private Plugininterface.Entry UC;
        /// <summary>
        /// Status for other code to read: a connection code and string, plus one
        /// ModbusFunctionError per function, indexed by its position in conn.Functions. Code 0
        /// means OK, and code 1 means an error or that the loop is waiting.
        /// </summary>
        public Modbuserror MError = new Modbuserror();

        /// <summary>
        /// Only stores its arguments. No port is opened until Loop runs on the thread that
        /// Startloop creates.
        /// </summary>
        public Modloop(ModbusConnection conn, Plugininterface.Entry UC)
        {
            this.UC = UC; // if null -> no plugin, console mode
            this.conn = conn;
            dorun = false;
            running = false;
        }

        /// <summary>
        /// An earlier thread that is still alive is aborted before its replacement starts. Loop has
        /// no finally block, so an aborted run never reaches Closeport; the next Loop sets
        /// firstmakeport, and CreatePort then closes the leftover client or port itself.
        /// </summary>
        public void Startloop()
        {
            if (Loopinstance != null)
            {
                if (Loopinstance.IsAlive == true)
                {
                    Loopinstance.Abort();
                    Loopinstance = new Thread(Loop);
                }
                else
                {
                    Loopinstance = new Thread(Loop);
                }
            }
            else
            {
                Loopinstance = new Thread(Loop);
            }
            // Background, so this thread does not keep the process alive when the application
            // exits.
            Loopinstance.IsBackground = true;
            // Set before Start so that a false value left by an earlier Stoploop cannot make the
            // new Loop exit at once.
            dorun = true;
            Loopinstance.Start();
        }

        /// <summary>
        /// Only requests a stop and returns immediately. The port is released later, when Loop
        /// finishes its current pass and calls Closeport; running turns false after that.
        /// </summary>
        public void Stoploop()
        {
            dorun = false;
        }

        /// <summary>
        /// Thread body. It sets up error slots, waits until the link opens, then runs profile
        /// functions until dorun is cleared. Closeport happens only when the main loop ends
        /// normally.
        /// </summary>
        private void Loop() // thread running this
        {
            System.Threading.Thread.Sleep(50);
            running = true;
            // Rebuilt on each run so the slot count equals conn.Functions.Count. The list must
            // keep this length while the loop runs, because each function method and Seterror
            // index their slot by the function's position.
            MError.Functionerrors.Clear();
            for (int i = 0; i < conn.Functions.Count; i++)
            {
                MError.Functionerrors.Add(new ModbusFunctionError());
            }
            // Forces the first CreatePort call to close any socket or port left over from an
            // earlier run and open a new one.
            firstmakeport = true;
            bool portok = CreatePort(); // create port
            // Retries until the link opens. Slots are marked waiting after each attempt, including
            // the attempt that succeeds, so they read "Loop waiting..." until each function's
            // Seterror overwrites them on the first pass. If the very first attempt succeeds, the
            // slots keep their fresh default values instead.
            while (portok == false)
            {
                portok = CreatePort();

                for (int i = 0; i < MError.Functionerrors.Count; i++)
                {
                    MError.Functionerrors[i].Functionerrorcode = 1;
                    MError.Functionerrors[i].Functionerrorstring = "Loop waiting...";
                }
                Thread.Sleep(10);
                // A stop request while still connecting ends the thread here without calling
                // Closeport.
                if (dorun == false)
                {
                    running = false;
                    return;
                }
            }

            // Each pass runs the functions in profile order. A function type that is not listed in
            // the switch does nothing. An exception from a Modbus call is handled inside its
            // method, which tries a reopen and returns, and the pass then moves on to the next
            // function.
            while (dorun == true)
            {
                for (int i = 0; i < conn.Functions.Count; i++)
                {
                    switch (conn.Functions[i].Functiontype)
                    {
                        case ModbusConnection.FunctionType.Write_SingleRegister:
                            WriteSingleRegister(i);
                            break;
                        case ModbusConnection.FunctionType.Write_MultiplyRegisters:
                            WriteMultiplyRegisters(i);
                            break;
                        case ModbusConnection.FunctionType.Write_SingleCoil:
                            WriteSingleCoil(i);
                            break;
                        case ModbusConnection.FunctionType.Write_MultiplyCoils:
                            WriteMultiCoils(i);
                            break;
                        case ModbusConnection.FunctionType.Read_HoldingRegisters:
                            ReadHoldingRegisters(i);
                            break;
                        case ModbusConnection.FunctionType.Read_Coils:
                            ReadCoils(i);
                            break;
                        case ModbusConnection.FunctionType.Read_InputRegisters:
                            ReadInputRegisters(i);
                            break;
                        case ModbusConnection.FunctionType.Read_Inputs:
                            ReadInputs(i);
                            break;
                    }
                }

                // The pause is made of conn.Loopinterval sleeps of 1 ms, with dorun checked before
                // each one so a stop is seen quickly. Thread.Sleep(1) can last longer than 1 ms,
                // so the real pause can exceed the setting. With a Loopinterval of 0 or less,
                // passes run back to back.
                for (int i = 0; i < conn.Loopinterval; i++) // wait a bit, check exit
                {
                    if (dorun == false)
                    {
                        break;
                    }
                    Thread.Sleep(1);
                }
            }
            // Reached only after a normal stop, never after an abort.
            Closeport();
            running = false;
        }

        /// <summary>
        /// Precondition: Startloop must have run, because Loopinstance is null until then. An
        /// aborted thread skips Closeport, as described for Startloop.
        /// </summary>
        public void Killloop() // this will abort the thread in case of non nicely closed thread!
        {
            Loopinstance.Abort();
        }

        /// <summary>
        /// Opens or reuses the transport chosen by conn.Type and wraps it in a new NModbus master
        /// with conn.Retrycount retries. On success it returns true and writes code 0 with
        /// "Connection OK" into MError. On failure it returns false with code 1 and the exception
        /// message. The IP branch catches only SocketException, while the serial branch catches any
        /// exception.
        /// </summary>
        private bool CreatePort()
        {
            if (conn.Type == ModbusConnection.ConnectionType.IP)
            {
                string ip = conn.TCPdetails.IPaddress;
                int portnumber = conn.TCPdetails.Portnumber;
                try
                {
                    // The TcpClient(host, port) constructor connects right away, so a refused or
                    // unreachable host throws here and leaves firstmakeport true for the next
                    // attempt. When firstmakeport is false, the existing client is kept and only
                    // the master is rebuilt.
                    if (firstmakeport == true)
                    {
                        if (TCPclient != null)
                        {
                            TCPclient.Close();
                        }
                        TCPclient = new TcpClient(ip, portnumber);
                        firstmakeport = false;
                    }
                    TCPmaster = ModbusIpMaster.CreateIp(TCPclient);
                    TCPmaster.Transport.Retries = conn.Retrycount;
                }
                catch (SocketException e)
                {
                    this.MError.Connectionerrorcode = 1;
                    this.MError.Connectionerrorstring = e.Message;
                    return false;
                }
                this.MError.Connectionerrorcode = 0;
                this.MError.Connectionerrorstring = "Connection OK";
                return true;
            }
            // serial
            for (int i = 0; i < conn.Functions.Count; i++) // cannot be less than 1 on serial
            {
                // Slaveaddress converts to byte without a cast, so only 0 is raised, to 1. The
                // change is made in the shared profile, so it stays after the loop stops. In
                // Modbus, 0 is the broadcast address, and broadcasts get no reply.
                if (conn.Functions[i].Slaveaddress < 1)
                {
                    conn.Functions[i].Slaveaddress = 1;
                }
            }
            try
            {
                // An existing port is closed only when a full reopen is requested.
                if (COMport != null && firstmakeport == true)
                {
                    COMport.Close();
                }
                COMport = new SerialPort(conn.Serialdetails.Comport);
                COMport.BaudRate = conn.Serialdetails.Baudrate;
                COMport.DataBits = conn.Serialdetails.Databits;
                // Unexpected parity values fall back to none, and any stop-bit count other than 2
                // falls back to one. For example, Stopbits 3 gives StopBits.One.
                switch (conn.Serialdetails.Parity)
                {
                    case Parityenum.Non:
                        COMport.Parity = Parity.None;
                        break;
                    case Parityenum.Even:
                        COMport.Parity = Parity.Even;
                        break;
                    case Parityenum.Odd:
                        COMport.Parity = Parity.Odd;
                        break;
                    default:
                        COMport.Parity = Parity.None;
                        break;
                }
                switch (conn.Serialdetails.Stopbits)
                {
                    case 1:
                        COMport.StopBits = StopBits.One;
                        break;
                    case 2:
                        COMport.StopBits = StopBits.Two;
                        break;
                    default:
                        COMport.StopBits = StopBits.One;
                        break;
                }
                // conn.Timeout is passed to SerialPort in milliseconds. It limits how long each
                // read or write on the port blocks before a TimeoutException, which reaches the
                // function methods' catch.
                COMport.ReadTimeout = conn.Timeout;
                COMport.WriteTimeout = conn.Timeout;
                if (conn.Serialdetails.RS485mode == true)
                {
                    COMport.DtrEnable = true;
                }
                else
                {
                    COMport.DtrEnable = false;
                }
                // Opened only on a full reopen. A failure here, for example a port name that does
                // not exist or is already in use, goes to the catch below and leaves firstmakeport
                // true so the next attempt tries to open again.
                if (firstmakeport == true)
                {
                    COMport.Open();
                    firstmakeport = false;
                }

                if (conn.Type == ModbusConnection.ConnectionType.RTU)
                {
                    Serialmaster = ModbusSerialMaster.CreateRtu(COMport);
                }
                else if (conn.Type == ModbusConnection.ConnectionType.ASCII)
                {
                    Serialmaster = ModbusSerialMaster.CreateAscii(COMport);
                }
                Serialmaster.Transport.Retries = conn.Retrycount;
                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                this.MError.Connectionerrorcode = 1;
                this.MError.Connectionerrorstring = e.Message;
                return false;
            }
            this.MError.Connectionerrorcode = 0;
            this.MError.Connectionerrorstring = "Connection OK";
            return true;
        }

        /// <summary>
        /// Releases the transport for conn.Type. For IP it disposes the master and then waits while
        /// TCPclient reports Connected, ignoring any exception from that check. For serial it
        /// disposes the master and closes COMport, ignoring any failure.
        /// </summary>
        private void Closeport() // closes the used port! very important to call in the end!
        {
            if (conn.Type == ModbusConnection.ConnectionType.IP)
            {
                TCPmaster.Dispose();
                TCPmaster = null;
                while (TCPmaster != null)
                {
                    System.Threading.Thread.Sleep(10);
                }
                if (TCPclient != null)
                {
                    try
                    {
                        while (TCPclient.Connected == true)
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return;
            }
            else
            {
                try
                {
                    Serialmaster.Dispose();
                    COMport.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Prints only when UC is null; otherwise the timing text is dropped.
        /// </summary>
        private void Writeconsole(string str) // console mode
        {
            if (UC == null)
            {
                Console.WriteLine("time: " + str);
            }
        }

        //############## function executes the loop #######################
        
        private void ReadHoldingRegisters(int functionnumber)
        {
            // Reads Registercount holding registers from the slave and copies them through
            // conn.intface.SetUCModbusregisters, starting at UCCNCstartregister. Line1 and Line2
            // change only after both the read and the copy succeed, so a failure leaves the text
            // from the last successful pass.
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort numofregisters = (ushort)conn.Functions[functionnumber].Registercount;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            // Started here, so the response time reported by Seterror covers the Modbus call, the
            // copy into conn.intface and the building of the status text.
            st.Reset();
            st.Start();
            try
            {
                ushort[] holding_register;
                // Every type other than IP uses Serialmaster, which CreatePort built for RTU or
                // ASCII framing.
                if (conn.Type == ModbusConnection.ConnectionType.IP)
                {
                    holding_register = TCPmaster.ReadHoldingRegisters(slaveaddress, startAddress, numofregisters);
                }
                else
                {
                    holding_register = Serialmaster.ReadHoldingRegisters(slaveaddress, startAddress, numofregisters);
                }
                // Runs only after the read returned, so a failed read leaves the target registers
                // unchanged.
                conn.intface.SetUCModbusregisters(ucregisterstart, holding_register);

                this.MError.Functionerrors[functionnumber].Line1 = "ReadHoldingRegisters: Slave:" + slaveaddress +
                                                        " ModRegStart:" + startAddress + " Modregcount:" + numofregisters
                                                        + " UCRegStart:" + ucregisterstart;
                // Values are joined with a trailing separator: registers 5 and 7 give "Values:5,
                // 7, ".
                string str = "";
                for (int i = 0; i < holding_register.Length; i++)
                {
                    str = str + holding_register[i] + ", ";
                }
                this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
            }
            catch (Exception ex)
            {
                HandleModbusexceptions(ex);
                return;
            }
            // Reached only on success. It clears any connection error left by an earlier failure
            // before Seterror marks this slot as OK.
            this.MError.Connectionerrorcode = 0;
            this.MError.Connectionerrorstring = "";
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Same steps as ReadHoldingRegisters, but it reads input registers, which a Modbus slave
        /// exposes as read-only.
        /// </summary>
        private void ReadInputRegisters(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort numofregisters = (ushort)conn.Functions[functionnumber].Registercount;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            try
            {
                ushort[] input_register;
                if (conn.Type == ModbusConnection.ConnectionType.IP)
                {
                    input_register = TCPmaster.ReadInputRegisters(slaveaddress, startAddress, numofregisters);
                }
                else
                {
                    input_register = Serialmaster.ReadInputRegisters(slaveaddress, startAddress, numofregisters);
                }
                conn.intface.SetUCModbusregisters(ucregisterstart, input_register);

                this.MError.Functionerrors[functionnumber].Line1 = "ReadInputRegisters: Slave:" + slaveaddress +
                                                        " ModRegStart:" + startAddress + " Modregcount:" + numofregisters
                                                        + " UCRegStart:" + ucregisterstart;
                string str = "";
                for (int i = 0; i < input_register.Length; i++)
                {
                    str = str + input_register[i] + ", ";
                }
                this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
            }
            catch (Exception e)
            {
                HandleModbusexceptions(e);
                return;
            }
            this.MError.Connectionerrorcode = 0;
            this.MError.Connectionerrorstring = "";
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Reads Registercount coils and turns each bit into a 0 or 1 register value, then does the
        /// same copy and status steps as the register reads.
        /// </summary>
        private void ReadCoils(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort numofregisters = (ushort)conn.Functions[functionnumber].Registercount;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();

            try
            {
                bool[] coil_register;
                if (conn.Type == ModbusConnection.ConnectionType.IP)
                {
                    coil_register = TCPmaster.ReadCoils(slaveaddress, startAddress, numofregisters);
                }
                else
                {
                    coil_register = Serialmaster.ReadCoils(slaveaddress, startAddress, numofregisters);
                }
                // The bits become ushort values so coils can use the same SetUCModbusregisters
                // call as registers. For example, true, false, true becomes 1, 0, 1.
                ushort[] coils = new ushort[coil_register.Length];
                int i;
                for (i = 0; i < coil_register.Length; i++)
                {
                    if (coil_register[i] == true)
                    {
                        coils[i] = 1;
                    }
                    else
                    {
                        coils[i] = 0;
                    }
                }
                conn.intface.SetUCModbusregisters(ucregisterstart, coils);

                this.MError.Functionerrors[functionnumber].Line1 = "ReadCoils: Slave:" + slaveaddress +
                                                        " ModRegStart:" + startAddress + " Modregcount:" + numofregisters
                                                        + " UCRegStart:" + ucregisterstart;
                string str = "";
                for (i = 0; i < coils.Length; i++)
                {
                    str = str + coils[i] + ", ";
                }
                this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
            }
            catch (Exception e)
            {
                HandleModbusexceptions(e);
                return;
            }
            this.MError.Connectionerrorcode = 0;
            this.MError.Connectionerrorstring = "";
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Same bit-to-register conversion as ReadCoils, applied to discrete inputs, the read-only
        /// bit table of a Modbus slave.
        /// </summary>
        private void ReadInputs(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort numofregisters = (ushort)conn.Functions[functionnumber].Registercount;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            try
            {
                bool[] coil_register;
                if (conn.Type == ModbusConnection.ConnectionType.IP)
                {
                    coil_register = TCPmaster.ReadInputs(slaveaddress, startAddress, numofregisters);
                }
                else
                {
                    coil_register = Serialmaster.ReadInputs(slaveaddress, startAddress, numofregisters);
                }
                ushort[] coils = new ushort[coil_register.Length];
                int i;
                for (i = 0; i < coil_register.Length; i++)
                {
                    if (coil_register[i] == true)
                    {
                        coils[i] = 1;
                    }
                    else
                    {
                        coils[i] = 0;
                    }
                }
                conn.intface.SetUCModbusregisters(ucregisterstart, coils);

                this.MError.Functionerrors[functionnumber].Line1 = "ReadInputs: Slave:" + slaveaddress +
                                                        " ModRegStart:" + startAddress + " Modregcount:" + numofregisters
                                                        + " UCRegStart:" + ucregisterstart;
                string str = "";
                for (i = 0; i < coils.Length; i++)
                {
                    str = str + coils[i] + ", ";
                }
                this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
            }
            catch (Exception e)
            {
                HandleModbusexceptions(e);
                return;
            }
            this.MError.Connectionerrorcode = 0;
            this.MError.Connectionerrorstring = "";
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Takes one value from conn.intface at UCCNCstartregister and writes it to Startregister
        /// on the slave. When GetUCModbusregister returns false, nothing is sent and Line1 and
        /// Line2 keep their old text, yet Seterror still gives the slot code 0 and the elapsed
        /// time.
        /// </summary>
        private void WriteSingleRegister(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            ushort value;
            if (conn.intface.GetUCModbusregister(ucregisterstart, out value) == true) // do this only if connection OK!
            {
                try
                {
                    if (conn.Type == ModbusConnection.ConnectionType.IP)
                    {
                        TCPmaster.WriteSingleRegister(slaveaddress, startAddress, value);
                    }
                    else
                    {
                        Serialmaster.WriteSingleRegister(slaveaddress, startAddress, value);
                    }
                    // Set only after the write returns, so a failed write leaves the previous
                    // description in place.
                    this.MError.Functionerrors[functionnumber].Line1 = "WriteSingleRegisters: Slave:" + slaveaddress +
                                                            " ModReg:" + startAddress + " UCReg:" + ucregisterstart;
                    this.MError.Functionerrors[functionnumber].Line2 = "Value:" + value;
                }
                catch (Exception e)
                {
                    HandleModbusexceptions(e);
                    return;
                }
                this.MError.Connectionerrorcode = 0;
                this.MError.Connectionerrorstring = "";
                
            }
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Sends one coil state derived from a single register value in conn.intface. It follows
        /// the same skip-on-false and status rules as WriteSingleRegister.
        /// </summary>
        private void WriteSingleCoil(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            int ucregisterstart = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            ushort value;
            if (conn.intface.GetUCModbusregister(ucregisterstart, out value) == true) // do this only if connection OK!
            {
                bool state = false;
                ushort printvalue = 0;
                // Any nonzero value switches the coil on. A value of 0 sends false and shows
                // "Value:0", while 5 sends true and shows "Value:1".
                if (value == 0)
                {
                    state = false;
                }
                else
                {
                    printvalue = 1;
                    state = true;
                }
                try
                {
                    if (conn.Type == ModbusConnection.ConnectionType.IP)
                    {
                        TCPmaster.WriteSingleCoil(slaveaddress, startAddress, state);
                    }
                    else
                    {
                        Serialmaster.WriteSingleCoil(slaveaddress, startAddress, state);
                    }
                    this.MError.Functionerrors[functionnumber].Line1 = "WriteSingleCoil: Slave:" + slaveaddress +
                                                            " ModReg:" + startAddress + " UCReg:" + ucregisterstart;
                    this.MError.Functionerrors[functionnumber].Line2 = "Value:" + printvalue;
                }
                catch (Exception e)
                {
                    HandleModbusexceptions(e);
                    return;
                }
                this.MError.Connectionerrorcode = 0;
                this.MError.Connectionerrorstring = "";

            }
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Fetches Registercount values starting at UCCNCstartregister and sends them in one
        /// multiple-register write starting at Startregister. The request length is the length of
        /// the array that conn.intface returns.
        /// </summary>
        private void WriteMultiplyRegisters(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort ucregistercount = (ushort)conn.Functions[functionnumber].Registercount;
            int ucstartregister = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            ushort[] value;
            if (conn.intface.GetUCModbusregisters(ucstartregister, ucregistercount, out value) == true) // do this only if connection OK!
            {
                try
                {
                    if (conn.Type == ModbusConnection.ConnectionType.IP)
                    {
                        TCPmaster.WriteMultipleRegisters(slaveaddress, startAddress, value);
                    }
                    else
                    {
                        Serialmaster.WriteMultipleRegisters(slaveaddress, startAddress, value);
                    }
                    this.MError.Functionerrors[functionnumber].Line1 = "WriteMultiplyRegisters: Slave:" + slaveaddress +
                                                            " ModRegStart:" + startAddress + " Modregcount:" + ucregistercount
                                                            + " UCRegStart:" + ucstartregister;
                    // Shows the values exactly as sent, so for example fetched 10, 20 gives
                    // "Values:10, 20, ".
                    string str = "";
                    for (int i = 0; i < value.Length; i++)
                    {
                        str = str + value[i] + ", ";
                    }
                    this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
                }
                catch (Exception e)
                {
                    HandleModbusexceptions(e);
                    return;
                }
                this.MError.Connectionerrorcode = 0;
                this.MError.Connectionerrorstring = "";
               
            }
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Like WriteMultiplyRegisters, but each fetched value becomes one coil state in a single
        /// multiple-coil write.
        /// </summary>
        private void WriteMultiCoils(int functionnumber)
        {
            ushort startAddress = (ushort)conn.Functions[functionnumber].Startregister;
            byte slaveaddress = conn.Functions[functionnumber].Slaveaddress;
            ushort ucregistercount = (ushort)conn.Functions[functionnumber].Registercount;
            int ucstartregister = conn.Functions[functionnumber].UCCNCstartregister;
            st.Reset();
            st.Start();
            ushort[] valueu;
            if (conn.intface.GetUCModbusregisters(ucstartregister, ucregistercount, out valueu) == true) // do this only if connection OK!
            {
                try
                {
                    // Nonzero values become true and are also rewritten to 1 in valueu, so the
                    // status text shows bits. For example, fetched 0, 3, 1 sends false, true, true
                    // and prints "Values:0, 1, 1, ".
                    bool[] value = new bool[valueu.Length];
                    for (int i = 0; i < valueu.Length; i++)
                    {
                        if (valueu[i] == 0)
                        {
                            value[i] = false;
                        }
                        else
                        {
                            valueu[i] = 1;
                            value[i] = true;
                        }
                    }
                    if (conn.Type == ModbusConnection.ConnectionType.IP)
                    {
                        TCPmaster.WriteMultipleCoils(slaveaddress, startAddress, value);
                    }
                    else
                    {
                        Serialmaster.WriteMultipleCoils(slaveaddress, startAddress, value);
                    }
                    this.MError.Functionerrors[functionnumber].Line1 = "WriteMultipleCoils: Slave:" + slaveaddress +
                                                            " ModRegStart:" + startAddress + " Modregcount:" + ucregistercount
                                                            + " UCRegStart:" + ucstartregister;
                    string str = "";
                    for (int i = 0; i < valueu.Length; i++)
                    {
                        str = str + valueu[i] + ", ";
                    }
                    this.MError.Functionerrors[functionnumber].Line2 = "Values:" + str;
                }
                catch (Exception e)
                {
                    HandleModbusexceptions(e);
                    return;
                }
                this.MError.Connectionerrorcode = 0;
                this.MError.Connectionerrorstring = "";
               
            }
            st.Stop();
            Seterror(functionnumber);
            Writeconsole("time: " + st.Elapsed);
        }

        /// <summary>
        /// Called from the catch of each function method. It forces a full reopen through
        /// CreatePort and ignores the result. It then overwrites the connection status with the
        /// original exception's message, so even a successful reopen still shows code 1. Every slot
        /// is marked waiting until its own function next succeeds, and a later exception from any
        /// function tries the reopen again.
        /// </summary>
        private void HandleModbusexceptions(Exception e) // for all functions
        {
            firstmakeport = true;
            CreatePort(); // reopen the port!
            this.MError.Connectionerrorcode = 1;
            this.MError.Connectionerrorstring = e.Message;
            for (int i = 0; i < this.MError.Functionerrors.Count; i++)
            {
                this.MError.Functionerrors[i].Functionerrorcode = 1;
                this.MError.Functionerrors[i].Functionerrorstring = "Loop waiting...";
            }
        }

        /// <summary>
        /// Marks one slot as OK with a summary of its profile entry and st.Elapsed, for example
        /// "Type:Read_Coils,Start:0,Count:8,Slave:1,UCreg:100,Resp.:00:00:00.0123456". Callers stop
        /// st just before calling, so Elapsed holds the final time.
        /// </summary>
        private void Seterror(int functionnumber)
        {
            this.MError.Functionerrors[functionnumber].Functionerrorcode = 0;
            this.MError.Functionerrors[functionnumber].Functionerrorstring = "Type:" + conn.Functions[functionnumber].Functiontype + ",Start:" + 
                                                            conn.Functions[functionnumber].Startregister + ",Count:" +
                                                            conn.Functions[functionnumber].Registercount + ",Slave:" +
                                                            conn.Functions[functionnumber].Slaveaddress + ",UCreg:" +
                                                            conn.Functions[functionnumber].UCCNCstartregister + ",Resp.:"+
                                                            st.Elapsed;
        }
    }
}
