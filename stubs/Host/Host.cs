// Stand-in for the host program: it does only the host's part for the plug-in. It creates the
// Entry, starts the plug-in with it, shows the plug-in's window until it is closed, then shuts the
// plug-in down.
using Plugininterface;

public static class Host
{
    public static void Main()
    {
        Entry UC = new Entry();
        Modbus.Plugin plugin = new Modbus.Plugin();
        plugin.Init(UC);
        plugin.Showwindow();
        plugin.Shutdown();
    }
}
