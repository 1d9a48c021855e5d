/*
 * Builds the plug-in's settings window by hand and ties it to a MyModbus model. The buttons add or
 * remove connections and functions in modbus.conns, and Refreshtree then rebuilds the tree and
 * selects the same item again by index. Selecting a node copies that item's settings into the
 * boxes. Apply parses every numeric box before it writes any of them back. Before a connection's
 * function list changes or the connection is removed, Stopconnection halts its loop. A 200 ms
 * timer shows the selected item's Modbuserror in the status label.
 */
using Plugininterface;
using System;
using System.Drawing;
using System.Windows.Forms;
using static Modbus.MyModbus;

namespace Modbus
{
    /// <summary>
    /// The plug-in's window: the tree of connections and their functions, the selected item's
    /// settings, and its status refreshed by a timer.
    /// </summary>
    public class ModbusForm : Form
    {
        /// <summary>
        /// Public so the tests can reach modbus.conns. The form passes itself to MyModbus, and
        /// every connection index used below is a position in modbus.conns.
        /// </summary>
        public MyModbus modbus;
        /// <summary>
        /// One Modbusinterface, built from UC, is shared by every connection that Addconnection
        /// creates.
        /// </summary>
        private Modbusinterface intface;
        private Entry UC;

        public TreeView tree = new BufferedTreeView();
        public Button Addconnectionbutton, Removeconnectionbutton, Addfunctionbutton, Removefunctionbutton;
        public Button Applybutton, Startbutton, Stopbutton;
        public TextBox Descriptionbox, IPaddressbox, Portbox, Comportbox, Baudratebox, Databitsbox, Stopbitsbox;
        public TextBox Retrybox, Timeoutbox, Loopintervalbox;
        public ComboBox Typebox, Paritybox, Functiontypebox;
        /// <summary>
        /// Created here, unlike the text boxes, because Addrow only places a control it is given.
        /// </summary>
        public CheckBox RS485box = new CheckBox();
        public TextBox Functionnamebox, Slavebox, Startregisterbox, Registercountbox, UCstartregisterbox;
        public Label Messagelabel = new Label();
        public Label Statuslabel = new Label();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so Showstatus can read the tree and write
        /// labels without Invoke.
        /// </summary>
        private Timer Statustimer = new Timer();

        public ModbusForm(Entry UC)
        {
            this.UC = UC;
            modbus = new MyModbus(this);
            intface = new Modbusinterface(UC);

            Text = "Modbus";
            ClientSize = new Size(810, 500);
            tree.SetBounds(10, 10, 265, 370);
            // Keeps the selected node highlighted while focus is in a settings box, since every
            // button acts on that node.
            tree.HideSelection = false;
            // Fires after every selection change, including those Refreshtree makes, so the boxes
            // always show the item that was just selected.
            tree.AfterSelect += Showsettings;
            Controls.Add(tree);
            Addconnectionbutton = Addbutton("Add connection", 10, 390, Addconnection);
            Removeconnectionbutton = Addbutton("Remove connection", 145, 390, Removeconnection);
            Addfunctionbutton = Addbutton("Add function", 10, 420, Addfunction);
            Removefunctionbutton = Addbutton("Remove function", 145, 420, Removefunction);
            Startbutton = Addbutton("Start", 10, 450, Startloop);
            Stopbutton = Addbutton("Stop", 145, 450, Stoploop);

            Descriptionbox = Addtextbox("Description", 280, 10);
            Typebox = Addcombobox("Type", 280, 35, Enum.GetValues(typeof(ModbusConnection.ConnectionType)));
            IPaddressbox = Addtextbox("IP address", 280, 60);
            Portbox = Addtextbox("Port", 280, 85);
            Comportbox = Addtextbox("COM port", 280, 110);
            Baudratebox = Addtextbox("Baud rate", 280, 135);
            Databitsbox = Addtextbox("Data bits", 280, 160);
            Stopbitsbox = Addtextbox("Stop bits", 280, 185);
            Paritybox = Addcombobox("Parity", 280, 210, Enum.GetValues(typeof(Parityenum)));
            Addrow("RS485 mode", RS485box, 280, 235);
            Retrybox = Addtextbox("Retry count", 280, 260);
            Timeoutbox = Addtextbox("Timeout", 280, 285);
            Loopintervalbox = Addtextbox("Loop interval", 280, 310);

            // Right column: function settings, which are filled and applied only while a function
            // node is selected.
            Functionnamebox = Addtextbox("Function name", 550, 10);
            Functiontypebox = Addcombobox("Function type", 550, 35, Enum.GetValues(typeof(ModbusConnection.FunctionType)));
            Slavebox = Addtextbox("Slave address", 550, 60);
            Startregisterbox = Addtextbox("Start register", 550, 85);
            Registercountbox = Addtextbox("Register count", 550, 110);
            UCstartregisterbox = Addtextbox("UCCNC start reg.", 550, 135);
            Applybutton = Addbutton("Apply", 550, 170, Apply);
            Messagelabel.SetBounds(550, 200, 250, 40);
            Controls.Add(Messagelabel);

            Statuslabel.SetBounds(280, 345, 520, 145);
            Statuslabel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(Statuslabel);
            // The status label is rebuilt every 200 ms from the selected connection's loop errors,
            // for as long as the form exists.
            Statustimer.Interval = 200;
            Statustimer.Tick += Showstatus;
            Statustimer.Start();
        }

        /// <summary>
        /// Every button is 130 by 25, so the pairs at x 10 and 145 leave a 5-pixel gap between
        /// them.
        /// </summary>
        private Button Addbutton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, 130, 25);
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Puts a 110-wide label beside its control and drops the label 3 pixels to line up with
        /// the control's text. The label text is also stored in the control's Tag, which Number and
        /// Apply use to name the field in error messages, so renaming a label changes those
        /// messages.
        /// </summary>
        private void Addrow(string text, Control control, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y + 3, 110, 20);
            Controls.Add(label);
            control.Tag = text;
            control.SetBounds(x + 110, y, 140, 20);
            Controls.Add(control);
        }

        private TextBox Addtextbox(string text, int x, int y)
        {
            TextBox box = new TextBox();
            Addrow(text, box, x, y);
            return box;
        }

        private ComboBox Addcombobox(string text, int x, int y, Array values)
        {
            ComboBox box = new ComboBox();
            // DropDownList blocks typing, so only the boxed enum values added below can be picked.
            // Showsettings selects by value and Apply casts SelectedItem back to the enum.
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (object value in values)
            {
                box.Items.Add(value);
            }
            Addrow(text, box, x, y);
            return box;
        }

        /// <summary>
        /// The selected connection's index, and the selected function's, or -1 for none.
        /// </summary>
        private void Selected(out int connection, out int function)
        {
            connection = -1;
            function = -1;
            TreeNode node = tree.SelectedNode;
            if (node == null)
            {
                return;
            }
            // Top-level nodes are connections and their children are functions. The code relies on
            // node indexes matching positions in modbus.conns and in each Functions list.
            if (node.Parent == null)
            {
                connection = node.Index;
            }
            else
            {
                connection = node.Parent.Index;
                function = node.Index;
            }
        }

        /// <summary>
        /// After GenerateTree fills the tree, the item is selected again by index. A function index
        /// out of range falls back to its connection, and an out-of-range connection (-1 once the
        /// last one is removed) leaves nothing selected.
        /// </summary>
        private void Refreshtree(int connection, int function)
        {
            modbus.GenerateTree(tree);
            tree.ExpandAll();
            if (connection >= 0 && connection < tree.Nodes.Count)
            {
                if (function >= 0 && function < tree.Nodes[connection].Nodes.Count)
                {
                    tree.SelectedNode = tree.Nodes[connection].Nodes[function];
                }
                else
                {
                    tree.SelectedNode = tree.Nodes[connection];
                }
            }
        }

        /// <summary>
        /// Stops a connection's loop as Modloop tells: Stoploop, then a short wait for running to
        /// clear, then Killloop.
        /// </summary>
        public void Stopconnection(int connection)
        {
            // Blocks the UI thread for at most 50 × 10 ms = 0.5 s while waiting. Killloop runs
            // only if running is still true after that.
            Modloop loop = modbus.conns[connection].Modloopinst;
            loop.Stoploop();
            for (int i = 0; i < 50 && loop.running == true; i++)
            {
                System.Threading.Thread.Sleep(10);
            }
            if (loop.running == true)
            {
                loop.Killloop();
            }
        }

        private void Addconnection(object sender, EventArgs e)
        {
            ModbusConnection conn = new ModbusConnection("", intface, UC);
            // Numbered with the count before it is added, so a new connection's number equals its
            // index: with 2 connections, the new one gets 2 and lands at conns[2].
            conn.Setconnectionnumber(modbus.conns.Count);
            modbus.AddConnection(conn);
            Refreshtree(modbus.conns.Count - 1, -1);
        }

        private void Removeconnection(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection < 0)
            {
                return;
            }
            // Stops the loop while the connection is still in the list, because after removal the
            // form has no index to reach it by.
            Stopconnection(connection);
            modbus.RemoveConnection(connection);
            // Renumbers the rest so each number matches its new index: removing conns[0] of three
            // turns the former 1 and 2 into 0 and 1.
            for (int i = 0; i < modbus.conns.Count; i++)
            {
                modbus.conns[i].Setconnectionnumber(i);
            }
            // Selects the connection now at the removed one's place, or the new last one if the
            // last was removed. With none left this is -1 and nothing is selected.
            Refreshtree(Math.Min(connection, modbus.conns.Count - 1), -1);
        }

        // A loop's function list may change only while it is stopped, since its error slots are
        // built when it starts.
        private void Addfunction(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection < 0)
            {
                return;
            }
            Stopconnection(connection);
            // The name uses the count before adding, and the new function lands at that index,
            // which Refreshtree selects. Names can repeat: with Function_0 and Function_1,
            // removing the first and then adding gives a second Function_1.
            int count = modbus.conns[connection].Functions.Count;
            modbus.AddFunction(connection, new ModbusConnection.ModbusFunction("Function_" + count));
            Refreshtree(connection, count);
        }

        private void Removefunction(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            // Needs a function node; with a connection node selected, function is -1 and nothing
            // happens.
            if (function < 0)
            {
                return;
            }
            Stopconnection(connection);
            modbus.RemoveFunction(connection, function);
            Refreshtree(connection, -1);
        }

        private void Startloop(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection >= 0)
            {
                // With a function node selected, this starts that function's whole connection,
                // since Selected also fills connection for a child node.
                modbus.conns[connection].Modloopinst.Startloop();
            }
        }

        private void Stoploop(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection >= 0)
            {
                // Only asks the loop to stop and returns at once, unlike Stopconnection, which
                // also waits and kills the loop if needed.
                modbus.conns[connection].Modloopinst.Stoploop();
            }
        }

        private void Showsettings(object sender, TreeViewEventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            ModbusConnection conn = modbus.conns[connection];
            Descriptionbox.Text = conn.Description;
            Typebox.SelectedItem = conn.Type;
            IPaddressbox.Text = conn.TCPdetails.IPaddress;
            Portbox.Text = "" + conn.TCPdetails.Portnumber;
            Comportbox.Text = conn.Serialdetails.Comport;
            Baudratebox.Text = "" + conn.Serialdetails.Baudrate;
            Databitsbox.Text = "" + conn.Serialdetails.Databits;
            Stopbitsbox.Text = "" + conn.Serialdetails.Stopbits;
            Paritybox.SelectedItem = conn.Serialdetails.Parity;
            RS485box.Checked = conn.Serialdetails.RS485mode;
            Retrybox.Text = "" + conn.Retrycount;
            Timeoutbox.Text = "" + conn.Timeout;
            Loopintervalbox.Text = "" + conn.Loopinterval;
            // Function boxes are filled only for a function node; with a connection node they keep
            // what the last function showed.
            if (function >= 0)
            {
                ModbusConnection.ModbusFunction func = conn.Functions[function];
                Functionnamebox.Text = func.Functionname;
                Functiontypebox.SelectedItem = func.Functiontype;
                Slavebox.Text = "" + func.Slaveaddress;
                Startregisterbox.Text = "" + func.Startregister;
                Registercountbox.Text = "" + func.Registercount;
                UCstartregisterbox.Text = "" + func.UCCNCstartregister;
            }
            // Clears any error message left by an earlier Apply.
            Messagelabel.Text = "";
        }

        /// <summary>
        /// False, with the field named in Messagelabel, when the field doesn't read as a number.
        /// </summary>
        private bool Number(TextBox box, out int value)
        {
            if (int.TryParse(box.Text, out value) == true)
            {
                return true;
            }
            // box.Tag holds the label text set by Addrow, so the Port box gives "Port is not a
            // number".
            Messagelabel.Text = box.Tag + " is not a number";
            return false;
        }

        /// <summary>
        /// Stores the fields in the selected connection, and in the selected function if one is
        /// selected; nothing changes when a field doesn't read as a number.
        /// </summary>
        private void Apply(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection < 0)
            {
                return;
            }
            // Every number is parsed before anything is stored, so a bad field leaves the
            // connection and function unchanged. The || chain stops at the first bad box, and that
            // box is the one reported.
            int port, baudrate, databits, stopbits, retrycount, timeout, loopinterval;
            // These start at 0 because they are assigned only on the function branch, and they are
            // stored only under the same condition.
            int startregister = 0, registercount = 0, ucstartregister = 0;
            byte slave = 0;
            if (Number(Portbox, out port) == false || Number(Baudratebox, out baudrate) == false
                || Number(Databitsbox, out databits) == false || Number(Stopbitsbox, out stopbits) == false
                || Number(Retrybox, out retrycount) == false || Number(Timeoutbox, out timeout) == false
                || Number(Loopintervalbox, out loopinterval) == false)
            {
                return;
            }
            if (function >= 0)
            {
                // Parsed as a byte, so only 0 to 255 passes: "300" fails here with "Slave address
                // is not a number".
                if (byte.TryParse(Slavebox.Text, out slave) == false)
                {
                    Messagelabel.Text = Slavebox.Tag + " is not a number";
                    return;
                }
                if (Number(Startregisterbox, out startregister) == false || Number(Registercountbox, out registercount) == false
                    || Number(UCstartregisterbox, out ucstartregister) == false)
                {
                    return;
                }
            }
            ModbusConnection conn = modbus.conns[connection];
            conn.Description = Descriptionbox.Text;
            conn.Type = (ModbusConnection.ConnectionType)Typebox.SelectedItem;
            conn.TCPdetails.IPaddress = IPaddressbox.Text;
            conn.TCPdetails.Portnumber = port;
            conn.Serialdetails.Comport = Comportbox.Text;
            conn.Serialdetails.Baudrate = baudrate;
            conn.Serialdetails.Databits = databits;
            conn.Serialdetails.Stopbits = stopbits;
            conn.Serialdetails.Parity = (Parityenum)Paritybox.SelectedItem;
            conn.Serialdetails.RS485mode = RS485box.Checked;
            conn.Retrycount = retrycount;
            conn.Timeout = timeout;
            conn.Loopinterval = loopinterval;
            if (function >= 0)
            {
                ModbusConnection.ModbusFunction func = conn.Functions[function];
                func.Functionname = Functionnamebox.Text;
                func.Functiontype = (ModbusConnection.FunctionType)Functiontypebox.SelectedItem;
                func.Slaveaddress = slave;
                func.Startregister = startregister;
                func.Registercount = registercount;
                func.UCCNCstartregister = ucstartregister;
            }
            Messagelabel.Text = "";
            // Rebuilds the tree so a changed function name shows in its node. Reselecting the item
            // runs Showsettings again, which refills the boxes from the stored values.
            Refreshtree(connection, function);
        }

        private void Showstatus(object sender, EventArgs e)
        {
            int connection, function;
            Selected(out connection, out function);
            if (connection < 0)
            {
                Statuslabel.Text = "";
                return;
            }
            // Read fresh on every tick. The function line is added only when the loop holds an
            // error slot at that index, so a loop never started, or a function added since its
            // start, shows only the connection line.
            Modbuserror error = modbus.conns[connection].Modloopinst.MError;
            string str = "Connection: " + error.Connectionerrorcode + " " + error.Connectionerrorstring;
            if (function >= 0 && function < error.Functionerrors.Count)
            {
                ModbusFunctionError functionerror = error.Functionerrors[function];
                // Line1 and Line2 follow the codes; the tests find the request details and the
                // values read in these lines.
                str = str + "\r\nFunction: " + functionerror.Functionerrorcode + " " + functionerror.Functionerrorstring
                      + "\r\n" + functionerror.Line1 + "\r\n" + functionerror.Line2;
            }
            Statuslabel.Text = str;
        }
    }
}
