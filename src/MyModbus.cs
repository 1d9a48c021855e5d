/*
 * Keeps a list of Modbus connections, each with its own list of functions, and mirrors it into a
 * two-level tree view. Connections and functions are addressed by list index, so removing one
 * shifts every later index down by one and the tree only matches again after GenerateTree runs.
 * Each connection starts with fixed retry, timing, TCP and serial defaults and creates its own
 * loop object from itself and the passed entry. The error classes hold a connection code and
 * message plus one entry per failing function.
 */
using Plugininterface;
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Modbus
{
    public class MyModbus
    {
        private ModbusForm mainform;
        /// <summary>
        /// Public, so callers can change the list directly; the index methods below act on the same
        /// list.
        /// </summary>
        public List<ModbusConnection> conns;

        public MyModbus(ModbusForm mainform)
        {
            this.mainform = mainform;
            conns = new List<ModbusConnection>();
        }

        public void AddConnection(ModbusConnection newconnection)
        {
            conns.Add(newconnection);
        }

        /// <summary>
        /// RemoveAt throws ArgumentOutOfRangeException for a bad index, and the following
        /// connections each move down one place.
        /// </summary>
        public void RemoveConnection(int connectionnumber)
        {
            conns.RemoveAt(connectionnumber);
        }

        public void AddFunction(int Connectionnumber,ModbusConnection.ModbusFunction newfunction)
        {
            conns[Connectionnumber].Functions.Add(newfunction);
        }

        public void RemoveFunction(int Connectionnumber, int Functionnumber)
        {
            conns[Connectionnumber].Functions.RemoveAt(Functionnumber);
        }
        /// <summary>
        /// Clears the tree and rebuilds it with one root per connection, labelled by list position
        /// rather than Connectionnumber. For example, the third connection becomes "Connection_2",
        /// with one child per function shown by its Functionname. Indexing tree.Nodes[i] works only
        /// because roots are added in the same order as conns, starting from an empty collection.
        /// </summary>
        public void GenerateTree(TreeView tree)
        {
            tree.Nodes.Clear();
            for (int i = 0; i < conns.Count; i++)
            {
                tree.Nodes.Add("Connection_" + i);
                for (int j = 0; j < conns[i].Functions.Count; j++)
                {
                    tree.Nodes[i].Nodes.Add(conns[i].Functions[j].Functionname);
                }
            }
        }

        /// <summary>
        /// Starts with code 0 and empty texts, and has no function errors.
        /// </summary>
        public class Modbuserror
        {
            public int Connectionerrorcode;
            public string Connectionerrorstring;
            public List<ModbusFunctionError> Functionerrors;

            public Modbuserror()
            {
                Connectionerrorcode = 0;
                Connectionerrorstring = "";
                Functionerrors = new List<ModbusFunctionError>();
            }
        }

        public class ModbusFunctionError
        {
            public int Functionerrorcode;
            public string Functionerrorstring;
            public string Line1;
            public string Line2;

            public ModbusFunctionError()
            {
                Functionerrorcode = 0;
                Functionerrorstring = "";
                Line1 = "";
                Line2 = "";
            }

        }
        public class ModbusConnection : ICloneable
        {
            public Modbusinterface intface;
            public List<ModbusConnection.ModbusFunction> Functions = new List<ModbusFunction>();

            public int Connectionnumber;
            public string Description;

            public int Retrycount;
            public int Timeout;
            public int Loopinterval;

            public ConnectionType Type;


            public enum ConnectionType { IP, ASCII, RTU };

            public enum FunctionType
            {
                Read_Coils,
                Read_HoldingRegisters,
                Read_InputRegisters,
                Read_Inputs,
                Write_SingleCoil,
                Write_SingleRegister,
                Write_MultiplyCoils,
                Write_MultiplyRegisters
            }

            public TCPproperties TCPdetails = new TCPproperties();
            public Serialproperties Serialdetails = new Serialproperties();

            public Modloop Modloopinst;

            /// <summary>
            /// MemberwiseClone is shallow: the copy shares Functions, TCPdetails, Serialdetails,
            /// intface and Modloopinst with the original, so adding a function to the copy also
            /// adds it to the original.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            public class ModbusFunction : ICloneable
            {
                public string Functionname;
                public FunctionType Functiontype;

                public byte Slaveaddress;
                public Int32 Startregister;
                public Int32 Registercount;

                public Int32 UCCNCstartregister;

                public object Clone()
                {
                    return this.MemberwiseClone();
                }

                /// <summary>
                /// A new function reads one coil at register 0 of slave 0, and maps to register 0
                /// on the UCCNC side.
                /// </summary>
                public ModbusFunction(string Functionname)
                {
                    this.Functionname = Functionname;
                    this.Functiontype = FunctionType.Read_Coils;
                    this.Slaveaddress = 0;
                    this.Startregister = 0;
                    this.Registercount = 1;
                    this.UCCNCstartregister = 0;

                }
            }

            public class TCPproperties : ICloneable
            {
                public string IPaddress;
                public int Portnumber;

                /// <summary>
                /// Shallow copy; every field is a string or int, so the copy can be changed without
                /// affecting the original.
                /// </summary>
                public object Clone()
                {
                    return this.MemberwiseClone();
                }
            }

            public class Serialproperties : ICloneable
            {
                public int Baudrate;
                public int Databits;
                public int Stopbits;
                public Parityenum Parity;
                public string Comport;
                public bool RS485mode;

                public object Clone()
                {
                    return this.MemberwiseClone();
                }
            }

            /// <summary>
            /// Connectionnumber starts at 0 regardless of list position until Setconnectionnumber
            /// is called.
            /// </summary>
            public ModbusConnection(string Description, Modbusinterface intface, Entry UC)
            {
                this.Connectionnumber = 0;
                this.intface = intface;
                this.Description = Description;
               
                this.Retrycount = 3;
                this.Timeout = 25;
                this.Loopinterval = 100;

                this.TCPdetails.Portnumber = 502;
                this.TCPdetails.IPaddress = "127.000.000.001";

                this.Serialdetails.Baudrate = 9600;
                this.Serialdetails.Comport = "";
                this.Serialdetails.Databits = 8;
                this.Serialdetails.Parity = Parityenum.Non;
                this.Serialdetails.Stopbits = 1;
                this.Serialdetails.RS485mode = false;

                // Built last and given this connection, so the loop receives an object whose
                // defaults are already in place.
                this.Modloopinst = new Modloop(this,UC);

            }

            /// <summary>
            /// Only stores the number; GenerateTree ignores it and labels nodes by index.
            /// </summary>
            public void Setconnectionnumber(int Connectionnumber)
            {
                this.Connectionnumber = Connectionnumber;
            }
        }
    }
}
