/*
 * Checks MyModbus list bookkeeping and the cloning of connections and their settings without
 * opening any link. One test adds and removes connections and functions by index and reads the
 * resulting TreeView. The other clones a connection and its parts, then changes the copies to see
 * what the original shares.
 */
using System.Windows.Forms;
using Modbus;
using Plugininterface;
using Xunit;
using static Modbus.MyModbus;

public class MyModbusTests
{
    [Fact]
    public void Tree_follows_added_and_removed_connections_and_functions()
    {
        Entry UC = new Entry();
        Modbusinterface intface = new Modbusinterface(UC);
        MyModbus modbus = new MyModbus(null);
        for (int i = 0; i < 3; i++)
        {
            modbus.AddConnection(new ModbusConnection("c" + i, intface, UC));
        }
        modbus.AddFunction(2, new ModbusConnection.ModbusFunction("first"));
        modbus.AddFunction(2, new ModbusConnection.ModbusFunction("second"));
        modbus.AddFunction(2, new ModbusConnection.ModbusFunction("third"));
        modbus.RemoveFunction(2, 1);
        modbus.RemoveConnection(0);
        // With connection 0 gone, only indices 0 and 1 remain, so index 2 is out of range.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => modbus.RemoveConnection(2));

        TreeView tree = new TreeView();
        modbus.GenerateTree(tree);
        Assert.Equal(2, tree.Nodes.Count);
        // Nodes are named by position, not Description: c2 now shows as Connection_1, with first
        // and third left after removing function 1.
        Assert.Equal("Connection_0", tree.Nodes[0].Text);
        Assert.Equal("Connection_1", tree.Nodes[1].Text);
        Assert.Equal("c2", modbus.conns[1].Description);
        Assert.Equal(2, tree.Nodes[1].Nodes.Count);
        Assert.Equal("first", tree.Nodes[1].Nodes[0].Text);
        Assert.Equal("third", tree.Nodes[1].Nodes[1].Text);
    }

    [Fact]
    public void Clone_of_a_connection_is_shallow_and_of_its_settings_independent()
    {
        Entry UC = new Entry();
        ModbusConnection conn = new ModbusConnection("c", new Modbusinterface(UC), UC);
        conn.Functions.Add(new ModbusConnection.ModbusFunction("f"));
        ModbusConnection copy = (ModbusConnection)conn.Clone();
        ModbusConnection.ModbusFunction function = (ModbusConnection.ModbusFunction)conn.Functions[0].Clone();
        ModbusConnection.TCPproperties tcp = (ModbusConnection.TCPproperties)conn.TCPdetails.Clone();
        ModbusConnection.Serialproperties serial = (ModbusConnection.Serialproperties)conn.Serialdetails.Clone();
        copy.Description = "copy";
        // Clone is shallow: the copy shares the Functions list and the loop, so adding g gives the
        // original two functions, while the new Description stays on the copy.
        copy.Functions.Add(new ModbusConnection.ModbusFunction("g"));
        function.Functionname = "changed";
        tcp.Portnumber = 1;
        serial.Baudrate = 1;

        Assert.Equal("c", conn.Description);
        Assert.Equal(2, conn.Functions.Count);
        Assert.Same(conn.Modloopinst, copy.Modloopinst);
        Assert.Equal("f", conn.Functions[0].Functionname);
        // 502 and 9600 are the defaults, untouched by changes to the separate settings clones.
        Assert.Equal(502, conn.TCPdetails.Portnumber);
        Assert.Equal(9600, conn.Serialdetails.Baudrate);
    }
}
