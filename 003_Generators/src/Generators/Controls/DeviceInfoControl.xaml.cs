/*
 * Shows device information text, and shows a "not selected" resource string in its place when
 * given null.
 */
using System.Windows.Controls;

namespace Generators.Controls
{
    public partial class DeviceInfoControl : UserControl
    {
        public DeviceInfoControl()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return TextBlock.Text; }
            // Because of this fallback, the getter returns the placeholder rather than null after
            // a null is set.
            set { TextBlock.Text = value ?? Properties.Resources.DeviceInfoControl_NotSelected; }
        }
    }
}
