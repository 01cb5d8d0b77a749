/*
 * Lets the user choose a start slope by selecting either the FallingItem or the RisingItem entry
 * in a combo box. Combo box selection changes are passed on as SelectionChanged, with the original
 * event args.
 */
using System;
using System.Windows.Controls;
using GeneratorsLib;

namespace Generators.Controls
{
    public partial class StartSlopeControl : UserControl
    {
        public StartSlopeControl()
        {
            InitializeComponent();
        }

        public SignalSlope Slope
        {
            // This compares against FallingItem by reference, so any other selection, including
            // none, reads as RisingSlope.
            get { return ComboBox.SelectedItem == FallingItem ? SignalSlope.FallingSlope : SignalSlope.RisingSlope; }
            set { ComboBox.SelectedItem = value == SignalSlope.FallingSlope ? FallingItem : RisingItem; }
        }

        public event EventHandler SelectionChanged;

        protected void OnSelectionChanged(EventArgs e)
        {
            EventHandler handler = SelectionChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// The SelectionChangedEventArgs are forwarded unchanged as plain EventArgs.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSelectionChanged(e);
        }
    }
}
