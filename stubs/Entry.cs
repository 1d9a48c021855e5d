// Stand-in for the host program's Entry, which the host hands to its plug-ins: it holds only the
// host's Modbus register table.
namespace Plugininterface
{
    public class Entry
    {
        private ushort[] Modbusregisters = new ushort[65536];

        public bool Getmodbusregister(int register, out ushort value)
        {
            value = 0;
            if (register < 0 || register >= Modbusregisters.Length)
            {
                return false;
            }
            value = Modbusregisters[register];
            return true;
        }

        public void Setmodbusregister(int register, ushort value)
        {
            Modbusregisters[register] = value;
        }
    }
}
