/*
 * A TreeView that answers the left-button double-click message itself with a zero result, so the
 * base control never receives it.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Generators.Controls
{
    public class FixedTreeView : TreeView
    {
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
            case 515: // WM_LBUTTONDBLCLK
                m.Result = IntPtr.Zero;
                break;
            default:
                // Every other message goes through the normal TreeView handling.
                base.WndProc(ref m);
                break;
            }
        }
    }
}
