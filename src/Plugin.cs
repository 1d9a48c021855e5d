using Plugininterface;

namespace Modbus
{
    /// <summary>
    /// The class the host program calls: Init with its Entry at start, Showwindow when it asks for
    /// the window, Shutdown when it closes.
    /// </summary>
    public class Plugin
    {
        public ModbusForm mainform;

        public void Init(Entry UC)
        {
            mainform = new ModbusForm(UC);
        }

        public void Showwindow()
        {
            mainform.ShowDialog();
        }

        public void Shutdown()
        {
            for (int i = 0; i < mainform.modbus.conns.Count; i++)
            {
                mainform.Stopconnection(i);
            }
        }
    }
}
