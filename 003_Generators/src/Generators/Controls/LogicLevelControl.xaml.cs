/*
 * Lets the user choose a logic level in a combo box where index 1 means Active_LO and every other
 * index means Active_HI. Combo box selection changes are passed on as this control's
 * SelectionChanged event.
 */
using System;
using System.Windows.Controls;
using GeneratorsLib;

namespace Generators.Controls
{
    public partial class LogicLevelControl : UserControl
    {
        public LogicLevelControl()
        {
            InitializeComponent();
        }

        public LogicLevel Level
        {
            // With nothing selected, the index is -1, which reads as Active_HI.
            get { return ComboBox.SelectedIndex == 1 ? LogicLevel.Active_LO : LogicLevel.Active_HI; }
            set { ComboBox.SelectedIndex = value == LogicLevel.Active_LO ? 1 : 0; }
        }

        public event EventHandler SelectionChanged;

        protected void OnSelectionChanged(EventArgs e)
        {
            // Copying to a local means the null check and the call use the same delegate.
            EventHandler handler = SelectionChanged;
            if (handler != null)
                handler(this, e);
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSelectionChanged(e);
        }
    }
}
