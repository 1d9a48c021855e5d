/*
 * xUnit tests that drive the window only through its public controls. Each test starts the plug-in
 * through Inwindow, clicks buttons and fills boxes inside the Shown handler, then checks the tree,
 * the stored connection and function fields, and the status text. The last test also uses the
 * device that LoopTests serves on Deviceport, and checks that Shutdown stops a loop the window
 * left running.
 */
using System;
using System.Runtime.ExceptionServices;
using Modbus;
using Plugininterface;
using Xunit;
using static Modbus.MyModbus;

public class FormTests
{
    // Starts the plug-in as the host does and runs the steps in its window once it is shown.
    private static Plugin Inwindow(Entry UC, Action<ModbusForm> steps)
    {
        Plugin plugin = new Plugin();
        plugin.Init(UC);
        // A failure inside the Shown handler is captured instead of thrown, so the window still
        // closes. It is rethrown with its original stack once Showwindow returns, which fails the
        // test.
        ExceptionDispatchInfo failure = null;
        plugin.mainform.Shown += (sender, e) =>
        {
            try
            {
                steps(plugin.mainform);
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            plugin.mainform.Close();
        };
        plugin.Showwindow();
        if (failure != null)
        {
            failure.Throw();
        }
        return plugin;
    }

    [Fact]
    public void Added_and_removed_connections_and_functions_show_in_the_tree_renumbered()
    {
        Inwindow(new Entry(), form =>
        {
            // Three connections, 0 to 2. Two functions go under connection 1 and the first is
            // removed; then connection 0 is removed. The former 1 and 2 must come back renumbered
            // as 0 and 1, with the first holding only Function_1.
            for (int i = 0; i < 3; i++)
            {
                form.Addconnectionbutton.PerformClick();
            }
            form.tree.SelectedNode = form.tree.Nodes[1];
            form.Addfunctionbutton.PerformClick();
            form.Addfunctionbutton.PerformClick();
            // Addfunction left the second function selected, so the first is selected by hand
            // before it is removed.
            form.tree.SelectedNode = form.tree.Nodes[1].Nodes[0];
            form.Removefunctionbutton.PerformClick();
            form.tree.SelectedNode = form.tree.Nodes[0];
            form.Removeconnectionbutton.PerformClick();

            Assert.Equal(2, form.tree.Nodes.Count);
            Assert.Equal("Connection_0", form.tree.Nodes[0].Text);
            Assert.Equal("Connection_1", form.tree.Nodes[1].Text);
            Assert.Equal(1, form.modbus.conns[1].Connectionnumber);
            Assert.Single(form.tree.Nodes[0].Nodes);
            Assert.Equal("Function_1", form.tree.Nodes[0].Nodes[0].Text);
        });
    }

    [Fact]
    public void Apply_stores_the_settings_and_refuses_a_field_that_is_not_a_number()
    {
        Inwindow(new Entry(), form =>
        {
            // Addfunction selects the new function node, so this first Apply stores both the
            // connection fields and the function fields.
            form.Addconnectionbutton.PerformClick();
            form.Addfunctionbutton.PerformClick();
            form.Descriptionbox.Text = "Mill";
            form.Typebox.SelectedItem = ModbusConnection.ConnectionType.RTU;
            form.IPaddressbox.Text = "127.0.0.1";
            form.Portbox.Text = "1502";
            form.Comportbox.Text = "/dev/ttyS1";
            form.Baudratebox.Text = "19200";
            form.Databitsbox.Text = "7";
            form.Stopbitsbox.Text = "2";
            form.Paritybox.SelectedItem = Parityenum.Even;
            form.RS485box.Checked = true;
            form.Retrybox.Text = "5";
            form.Timeoutbox.Text = "50";
            form.Loopintervalbox.Text = "20";
            form.Functionnamebox.Text = "Spindle";
            form.Functiontypebox.SelectedItem = ModbusConnection.FunctionType.Write_SingleRegister;
            form.Slavebox.Text = "3";
            form.Startregisterbox.Text = "10";
            form.Registercountbox.Text = "2";
            form.UCstartregisterbox.Text = "300";
            form.Applybutton.PerformClick();

            ModbusConnection conn = form.modbus.conns[0];
            ModbusConnection.ModbusFunction function = conn.Functions[0];
            Assert.Equal("Spindle", form.tree.Nodes[0].Nodes[0].Text);
            Assert.Equal("Mill/RTU/127.0.0.1/1502", conn.Description + "/" + conn.Type + "/" + conn.TCPdetails.IPaddress + "/" + conn.TCPdetails.Portnumber);
            Assert.Equal("/dev/ttyS1/19200/7/2/Even/True", conn.Serialdetails.Comport + "/" + conn.Serialdetails.Baudrate + "/" + conn.Serialdetails.Databits
                + "/" + conn.Serialdetails.Stopbits + "/" + conn.Serialdetails.Parity + "/" + conn.Serialdetails.RS485mode);
            Assert.Equal("5/50/20", conn.Retrycount + "/" + conn.Timeout + "/" + conn.Loopinterval);
            Assert.Equal("Write_SingleRegister/3/10/2/300", function.Functiontype + "/" + function.Slaveaddress + "/" + function.Startregister
                + "/" + function.Registercount + "/" + function.UCCNCstartregister);

            // A refused Apply must store nothing, including the fields that parsed. "15o2"
            // contains a letter, and slave 300 does not fit a byte, so the port stays 1502 and the
            // name stays Spindle.
            form.Functionnamebox.Text = "Other";
            form.Portbox.Text = "15o2";
            form.Applybutton.PerformClick();
            Assert.Equal("Port is not a number", form.Messagelabel.Text);
            form.Portbox.Text = "1503";
            form.Slavebox.Text = "300";
            form.Applybutton.PerformClick();
            Assert.Equal("Slave address is not a number", form.Messagelabel.Text);
            Assert.Equal(1502, conn.TCPdetails.Portnumber);
            Assert.Equal("Spindle", function.Functionname);
        });
    }

    [Fact]
    public void Start_shows_the_device_values_in_the_status_area_and_shutdown_stops_the_loop()
    {
        Entry UC = new Entry();
        Plugin plugin = Inwindow(UC, form =>
        {
            // The connection is applied first, while it is selected, to point it at the LoopTests
            // device. The function is then added and applied with its own settings.
            form.Addconnectionbutton.PerformClick();
            form.Portbox.Text = "" + LoopTests.Deviceport;
            form.Applybutton.PerformClick();
            form.Addfunctionbutton.PerformClick();
            form.Functiontypebox.SelectedItem = ModbusConnection.FunctionType.Read_InputRegisters;
            form.Startregisterbox.Text = "5";
            form.Registercountbox.Text = "2";
            form.UCstartregisterbox.Text = "40";
            form.Applybutton.PerformClick();
            form.Startbutton.PerformClick();
            // Waits until the 200 ms timer shows the function's status line, which appears only
            // once the started loop has built its error slots.
            LoopTests.Waitfor(() => form.Statuslabel.Text.Contains("Function: 0 Type:Read_InputRegisters,Start:5,Count:2,Slave:0,UCreg:40,Resp.:"));
            Assert.Contains("Values:5, 6, ", form.Statuslabel.Text);
            Assert.Contains("ReadInputRegisters: Slave:0 ModRegStart:5 Modregcount:2 UCRegStart:40", form.Statuslabel.Text);
        });
        // Checked after the window has closed. Register 41 is the UCCNC start 40 plus one, so it
        // holds the second value read, 6. The loop is still running because closing the window did
        // not stop it.
        Assert.Equal(6, LoopTests.Register(UC, 41));
        Assert.True(plugin.mainform.modbus.conns[0].Modloopinst.running);

        plugin.Shutdown();
        Assert.False(plugin.mainform.modbus.conns[0].Modloopinst.running);
    }
}
