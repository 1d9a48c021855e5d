using System.Windows.Forms;

namespace Modbus
{
    public class ModbusForm : Form
    {
    }
}
