/*
 * A fixed-size modal dialog with one text box and OK/Cancel buttons that close it with their
 * DialogResult. Every text change parses the box in the current culture and enables OK only when
 * the number parses and Check.Valid accepts it. TimeShift holds the last accepted number, so while
 * the text is invalid it keeps the previous value.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Libraries;

namespace GraphComponent
{
	/// <summary>
	/// Asks for the time shift applied to the points of a table column; OK is enabled only for a
	/// finite number.
	/// </summary>
	internal class TimeShiftDialog : Form
	{
		private readonly TextBox _tbShift = new TextBox();
		private readonly Button _btnOk = new Button();
		private readonly Button _btnCancel = new Button();

		public double TimeShift { get; private set; }

		public TimeShiftDialog()
		{
			Text = "Time shift";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(220, 70);
			_tbShift.SetBounds(10, 10, 200, 20);
			_tbShift.TextChanged += _tbShift_TextChanged;
			_btnOk.SetBounds(54, 40, 75, 23);
			_btnOk.Text = "OK";
			_btnOk.DialogResult = DialogResult.OK;
			_btnCancel.SetBounds(135, 40, 75, 23);
			_btnCancel.Text = "Cancel";
			_btnCancel.DialogResult = DialogResult.Cancel;
			AcceptButton = _btnOk;
			CancelButton = _btnCancel;
			Controls.AddRange(new Control[] { _tbShift, _btnOk, _btnCancel });
			// Set after the handler is attached, so the change runs the handler: OK is enabled and
			// TimeShift becomes 0 before the dialog is shown.
			_tbShift.Text = "0";
		}

		private void _tbShift_TextChanged(object sender, EventArgs e)
		{
			double shift;
			// NumberStyles.Float with CurrentCulture accepts the local decimal separator and
			// exponent notation but no thousands separators.
			_btnOk.Enabled = double.TryParse(_tbShift.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out shift) && Check.Valid(shift);
			if (_btnOk.Enabled)
				TimeShift = shift;
		}
	}
}
