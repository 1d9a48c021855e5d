/*
 * A tree view that asks the native control to double-buffer its drawing as soon as the window
 * handle exists.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Modbus
{
    internal class BufferedTreeView : TreeView
    {
        private const int TVM_SETEXTENDEDSTYLE = 0x112C;
        private const int TVM_GETEXTENDEDSTYLE = 0x112D;
        private const int TVS_EX_DOUBLEBUFFER = 0x0004;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        protected override void OnHandleCreated(EventArgs e)
        {
            // The wParam is the mask of bits to change and lParam their new value, so only the
            // double-buffer bit is affected.
            SendMessage(this.Handle, TVM_SETEXTENDEDSTYLE, (IntPtr) TVS_EX_DOUBLEBUFFER, (IntPtr)TVS_EX_DOUBLEBUFFER);
            base.OnHandleCreated(e);
        }
    }
}
