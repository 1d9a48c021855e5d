using Plugininterface;

namespace Modbus
{
    /// <summary>
    /// The loops' bridge to the host's Modbus register table.
    /// </summary>
    public class Modbusinterface
    {
        private Entry UC;

        public Modbusinterface(Entry UC)
        {
            this.UC = UC;
        }

        public void SetUCModbusregisters(int start, ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                UC.Setmodbusregister(start + i, values[i]);
            }
        }

        public bool GetUCModbusregister(int register, out ushort value)
        {
            return UC.Getmodbusregister(register, out value);
        }

        /// <summary>
        /// False when the host can't give any one of the registers.
        /// </summary>
        public bool GetUCModbusregisters(int start, ushort count, out ushort[] values)
        {
            values = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                if (UC.Getmodbusregister(start + i, out values[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
