/*
 * Shows the cursor values of an AxisMeasureTool in a list and lets the user add, modify, remove
 * and reorder them through a text box parsed by the tool's axis. Each refresh copies the tool's
 * cursors into _cursors, so list item i always stands for _cursors[i]. Button handlers change the
 * tool, and its CursorsUpdated event calls _UpdateList, which resizes and rewrites the list and
 * then calls _UpdateButtons. In relative mode, every item after the first shows the step from the
 * previous cursor, and typed values are read as steps.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Libraries.Globalization;
using System.ComponentModel;
using Libraries.Themes;
using Libraries;

namespace GraphComponent
{
	/// <include file='Doc.xml' path='GC_Doc/ClassComments/Class[@Name="CursorsForm"]/ClassInfo/*'/>
	public class CursorsForm : Form
	{
		AxisMeasureTool _tool;
		/// <summary>
		/// Copied from _tool.Cursors in _UpdateList; the handlers read indices into it instead of
		/// asking the tool again.
		/// </summary>
		List<double> _cursors;
		/// <summary>
		/// Last value parsed from the text box, or NaN when parsing failed; read together with
		/// _textBoxValid.
		/// </summary>
		double _textBoxValue = Double.NaN;
		bool _textBoxValid;

		#region Localization

		/// <summary>
		/// Shared by all instances and created once by _InitializeLocalizations.
		/// </summary>
		static LocalizSentence
			localiz_Add,
			localiz_Modify,
			localiz_Relative,
			localiz_Remove,
			localiz_Title;

		static void _InitializeLocalizations()
		{
			// The lock makes concurrent first calls create the sentences only once; every later
			// call returns at the check below.
			lock (LocalizationMan.Inst)
			{
				if (localiz_Add != null) return;					// Already initialized

				if (localiz_Add == null)
					localiz_Add =
						new LocalizSentence("en", "Add",
						"ru", "Добавить",
						"de", "Hinzufügen");
				if (localiz_Modify == null)
				    localiz_Modify =
					    new LocalizSentence("en", "Modify",
					    "ru", "Изменить",
						"de", "Ändern");
				if (localiz_Relative == null)
				    localiz_Relative =
					    new LocalizSentence("en", "Relative",
					    "ru", "Расстояние",
						"de", "Relativ");
				if (localiz_Remove == null)
				    localiz_Remove =
					    new LocalizSentence("en", "Remove",
					    "ru", "Удалить",
						"de", "Entfernen");
				if (localiz_Title == null)
				    localiz_Title =
					    new LocalizSentence("en", "Cursors",
					    "ru", "Курсоры",
						"de", "Cursor");
			}
		}

		/// <summary>
		/// Needs both the static sentences and the designer controls to exist. It is also called
		/// again by LocalizationMan whenever the culture changes.
		/// </summary>
		void _UpdateResources()
		{
			Text = localiz_Title.GetTranslation();
			_btnAdd.Text = localiz_Add.GetTranslation();
			_btnModify.Text = localiz_Modify.GetTranslation();
			_btnRemove.Text = localiz_Remove.GetTranslation();
			_chkRelative.Text = localiz_Relative.GetTranslation();
		}

		private void _Close(object sender, EventArgs e)
		{
			Close();
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="T:CursorsForm"/> class.
		/// </summary>
		public CursorsForm(AxisMeasureTool tool)
		{
			// The order matters: sentences first, then controls, then the subscription and first
			// text refresh, because _UpdateResources reads both.
			_InitializeLocalizations();

			InitializeComponent();

			LocalizationMan.OnCultureChanged += _UpdateResources;
			_UpdateResources();

			// Relative mode can be switched on only if the axis allows delta measurement.
			_chkRelative.Enabled = tool.Axis.AllowDeltaMeasurement;

			_tool = tool;
			_tool.CursorsUpdated += _tool_CursorsUpdated;
			_UpdateList();
		}

		private void _tool_CursorsUpdated(AxisMeasureTool sender, bool axisViewChanged)
		{
			_UpdateList();
		}

		/// <summary>
		/// Both handlers are removed here, because the static culture event and the tool would
		/// otherwise keep referring to this form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unsubscribe from the global culture changed event
				LocalizationMan.OnCultureChanged -= _UpdateResources;

				if (_tool != null)
					_tool.CursorsUpdated -= _tool_CursorsUpdated;

				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Adds blank items at the end or removes items from the end until the count equals
		/// _tool.CursorCount, then calls _UpdateList to fill in the text. For example, 5 items and
		/// 3 cursors removes indices 4 and 3. It and _UpdateList call each other until the counts
		/// match.
		/// </summary>
		private void _InitList()
		{
			int needed = _tool.CursorCount;
			if (needed == 0)
			{
				_listView.Items.Clear();
				return;
			}

			int prev = _listView.Items.Count;
			int d = needed - prev;
			if (d < 0)
			{
				while (prev-- > needed)
					_listView.Items.RemoveAt(prev);
			}
			else if (d > 0)
			{
				for (int i = 0; i<d; ++i)
					_listView.Items.Add(new ListViewItem());
			}

			_UpdateList();
		}

		/// <summary>
		/// Each item text starts with a two-character prefix, "= " for an absolute value or "+ "
		/// for a step from the previous cursor. The selection handlers strip it with Substring(2).
		/// Item 0 is always absolute.
		/// </summary>
		private void _UpdateList()
		{
			ListView.ListViewItemCollection items = _listView.Items;
			_cursors = new List<double>(_tool.Cursors);
			if (items.Count != _cursors.Count)
			{
				_InitList();
				return;
			}

			// On an empty list, return before _UpdateButtons, so the buttons are not refreshed on
			// this path.
			if (items.Count == 0) return;
			
			_listView.Items[0].Text = "= " + _tool.Axis.FormatValue(_cursors[0]);
			for (int i = 1; i < _cursors.Count; ++i)
				if (_chkRelative.Checked)
					_listView.Items[i].Text = "+ " + _tool.Axis.FormatValueDelta(_cursors[i], _cursors[i - 1]);
				else
					_listView.Items[i].Text = "= " + _tool.Axis.FormatValue(_cursors[i]);
			_UpdateButtons();
		}

		private void _textBox_TextChanged(object sender, EventArgs e)
		{
			string txt = _textBox.Text.Trim();
			if (!_TryParse(txt, out _textBoxValue))
				_textBoxValid = false;
			else
				_textBoxValid = true;
			_UpdateButtons();
		}

		/// <summary>
		/// In relative mode the typed value is a step added to the last cursor: with cursors 1, 3,
		/// 6 and input 2, the new cursor is 8. With no cursors yet, the input is used as is.
		/// </summary>
		private void _btnAdd_Click(object sender, EventArgs e)
		{
			if (!_textBoxValid)
				return;

			if (Double.IsInfinity(_textBoxValue) || Double.IsNaN(_textBoxValue))
				return;

			// The item is added before the tool raises its update, so the refresh finds matching
			// counts.
			_listView.Items.Add(new ListViewItem());

			double newVal = _textBoxValue;
			if (_chkRelative.Checked && _cursors.Count > 0)
				newVal += _cursors[_cursors.Count - 1];

			_tool.AddCursor(newVal);
		}

		private void _btnModify_Click(object sender, EventArgs e)
		{
			if (!_textBoxValid)
				return;

			if (Double.IsInfinity(_textBoxValue) || Double.IsNaN(_textBoxValue))
				return;

			ListViewItem selItem = _GetSelectedItem();
			if (selItem == null)
				return;

			int idx = selItem.Index;
			if (idx < 0 || idx >= _cursors.Count)
				return;

			// Shifts the selected cursor and all later ones by the same amount, which keeps their
			// spacing. With cursors 1, 3, 6, index 1 selected and input 4: d is 2, dif is 2, and
			// the result is 1, 5, 8.
			if (_chkRelative.Checked)
			{ // Move the selected and following cursors to some fixed distance.
				double d = _cursors[idx];
				if (idx > 0)
					d -= _cursors[idx - 1];

				double dif = _textBoxValue - d;

				if (Double.IsInfinity(dif) || Double.IsNaN(dif) || dif == 0)
					return;

				// Re-calculate all following cursors
				int cnt = _cursors.Count;
				while (cnt-- > idx)
					_cursors[cnt] += dif;

				// Force redrawing
				_tool.SetCursors(new List<double>(_cursors));
			}
			else // Just replace the cursor's value
			{
				if (_cursors[idx] != _textBoxValue)
					_tool.MoveCursor(_cursors[idx], _textBoxValue);
			}
		}

		private void _btnRemove_Click(object sender, EventArgs e)
		{
			ListViewItem selItem = _GetSelectedItem();
			if (selItem == null)
				return;

			int idx = selItem.Index;
			if (idx < 0 || idx >= _cursors.Count || idx >= _listView.Items.Count)
				return;

            _listView.Items.RemoveAt(idx);

            // The cursor is removed by its value, not by its index.
            _tool.RemoveCursor(_cursors[idx]);
		}

		/// <summary>
		/// Swaps the selected step with the step before it by moving one cursor, and the selection
		/// follows it up. With cursors 1, 4, 6 and index 2 selected: d = 6 - 4 + 1 = 3, so 4 moves
		/// to 3, giving 1, 3, 6. At index 1, only the selection moves, because item 0 is absolute.
		/// </summary>
		private void _btnUp_Click(object sender, EventArgs e)
		{
			if (!_chkRelative.Checked)
				return;

			ListViewItem selItem = _GetSelectedItem();
			if (selItem == null)
				return;

			int idx = selItem.Index;
			if (idx < 0 || idx >= _cursors.Count || idx >= _listView.Items.Count)
				return;

			_listView.Items[idx - 1].Selected = true;
			if (idx == 1)
				return;

			double d = _cursors[idx] - _cursors[idx - 1] + _cursors[idx - 2];
			if (Double.IsInfinity(d) || Double.IsNaN(d))
				return;

			if (_cursors[idx - 1] != d)
				_tool.MoveCursor(_cursors[idx - 1], d);
		}

		/// <summary>
		/// The mirror of _btnUp_Click: it swaps step idx with step idx+1. With cursors 1, 3, 6 and
		/// index 1 selected: d = 6 - 3 + 1 = 4, so 3 moves to 4, giving 1, 4, 6.
		/// </summary>
		private void _btnDown_Click(object sender, EventArgs e)
		{
			if (!_chkRelative.Checked)
				return;

			ListViewItem selItem = _GetSelectedItem();
			if (selItem == null)
				return;

			int idx = selItem.Index;
			if (idx < 0 || idx >= _cursors.Count || idx >= _listView.Items.Count)
				return;

			if (idx == _listView.Items.Count - 1)
				return;

			_listView.Items[idx + 1].Selected = true;
			if (idx == 0)
				return;

			double d = _cursors[idx + 1] - _cursors[idx] + _cursors[idx - 1];
			if (Double.IsInfinity(d) || Double.IsNaN(d))
				return;

			if (_cursors[idx] != d)
				_tool.MoveCursor(_cursors[idx], d);
		}

		/// <summary>
		/// If the text box showed the selected item's text, it is refilled after the refresh, so it
		/// follows the item's new absolute or relative form.
		/// </summary>
		private void _chkRelative_Click(object sender, EventArgs e)
		{
			bool clear = false;
			ListViewItem selItem = _GetSelectedItem();
			if (selItem != null && selItem.Index >= 0)
				if (_textBox.Text == selItem.Text.Substring(2))
					clear = true;

			_UpdateList();

			if (!clear)
				return;

			selItem = _GetSelectedItem();
			if (selItem != null && selItem.Index >= 0)
				_textBox.Text = selItem.Text.Substring(2);
		}

		/// <summary>
		/// Setting the text box text raises TextChanged, which parses the new value and updates the
		/// buttons again.
		/// </summary>
		private void _listView_SelectedIndexChanged(object sender, EventArgs e)
		{
			ListViewItem selItem = _GetSelectedItem();
			if (selItem != null && selItem.Index >= 0)
				_textBox.Text = selItem.Text.Substring(2);

			_UpdateButtons();
		}

		private ListViewItem _GetSelectedItem()
		{
			ListView.SelectedListViewItemCollection selItems = _listView.SelectedItems;
			if (selItems == null || selItems.Count != 1)
				return null;
			return selItems[0];
		}

		/// <summary>
		/// BinarySearch gives a negative result when the value is absent, so in absolute mode Add
		/// is enabled only for a new value. This relies on _cursors being in ascending order. In
		/// relative mode a zero step is refused.
		/// </summary>
		private void _UpdateButtons()
		{
			if (_textBoxValid && Double.IsNaN(_textBoxValue))
			{
				_textBoxValid = false;
				_textBoxValue = Double.NaN;
			}

			ListView.ListViewItemCollection items = _listView.Items;
			ListViewItem selItem = _GetSelectedItem();
			int selIdx = selItem != null ? selItem.Index : -1;
			int insPoint = _textBoxValid ? _cursors.BinarySearch(_textBoxValue) : -1;

			if (!_textBoxValid || _cursors.Count >= _tool.MaxCursorsCount)
				_btnAdd.Enabled = false;
			else if (_chkRelative.Checked)
				_btnAdd.Enabled = _textBoxValue != 0d;
			else
				_btnAdd.Enabled = insPoint < 0;

			_btnModify.Enabled = (_textBoxValid && selIdx >= 0 && _textBoxValue != _cursors[selIdx]);

			_btnRemove.Enabled = selIdx >= 0;

			_btnUp.Visible = _chkRelative.Checked;
			_btnDown.Visible = _chkRelative.Checked;

			if (!_chkRelative.Checked || selIdx < 0 || items.Count < 2)
			{
				_btnUp.Enabled = false;
				_btnDown.Enabled = false;
			}
			else
			{
				_btnUp.Enabled = selIdx > 0;
				_btnDown.Enabled = selIdx < items.Count - 1;
			}
		}

		/// <summary>
		/// An empty string is never passed to the axis; any failure leaves value as NaN.
		/// </summary>
		bool _TryParse(string text, out double value)
		{
			if (!String.IsNullOrEmpty(text) && _tool.Axis.TryParse(text, out value))
				return true;
			else
				value = Double.NaN;
			return false;
		}

		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ListView _listView;
		private System.Windows.Forms.TextBox _textBox;
		private System.Windows.Forms.TableLayoutPanel _layoutPanel;
		private System.Windows.Forms.Button _btnModify;
		private System.Windows.Forms.Button _btnAdd;
		private System.Windows.Forms.Button _btnRemove;
		private System.Windows.Forms.Button _btnUp;
		private System.Windows.Forms.Button _btnOK;
		private System.Windows.Forms.Button _btnDown;
		private System.Windows.Forms.CheckBox _chkRelative;

		private void InitializeComponent()
		{
			this._listView = new System.Windows.Forms.ListView();
			this._textBox = new System.Windows.Forms.TextBox();
			this._layoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._btnModify = new System.Windows.Forms.Button();
			this._btnAdd = new System.Windows.Forms.Button();
			this._btnRemove = new System.Windows.Forms.Button();
			this._btnUp = new System.Windows.Forms.Button();
			this._btnDown = new System.Windows.Forms.Button();
			this._chkRelative = new System.Windows.Forms.CheckBox();
			this._btnOK = new System.Windows.Forms.Button();
			this._layoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _listView
			// 
			this._listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this._listView.HideSelection = false;
			this._listView.Location = new System.Drawing.Point(3, 29);
			this._listView.MultiSelect = false;
			this._listView.Name = "_listView";
			this._layoutPanel.SetRowSpan(this._listView, 6);
			this._listView.ShowGroups = false;
			this._listView.Size = new System.Drawing.Size(112, 140);
			this._listView.TabIndex = 0;
			this._listView.UseCompatibleStateImageBehavior = false;
			this._listView.View = System.Windows.Forms.View.List;
			this._listView.SelectedIndexChanged += new System.EventHandler(this._listView_SelectedIndexChanged);
			// 
			// _textBox
			// 
			this._textBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this._textBox.Location = new System.Drawing.Point(3, 3);
			this._textBox.Name = "_textBox";
			this._textBox.Size = new System.Drawing.Size(112, 20);
			this._textBox.TabIndex = 1;
			this._textBox.TextChanged += new System.EventHandler(this._textBox_TextChanged);
			// 
			// _layoutPanel
			// 
			this._layoutPanel.ColumnCount = 2;
			this._layoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._layoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 96F));
			this._layoutPanel.Controls.Add(this._btnModify, 1, 1);
			this._layoutPanel.Controls.Add(this._textBox, 0, 0);
			this._layoutPanel.Controls.Add(this._listView, 0, 1);
			this._layoutPanel.Controls.Add(this._btnAdd, 1, 0);
			this._layoutPanel.Controls.Add(this._btnRemove, 1, 2);
			this._layoutPanel.Controls.Add(this._btnUp, 1, 3);
			this._layoutPanel.Controls.Add(this._btnDown, 1, 4);
			this._layoutPanel.Controls.Add(this._chkRelative, 0, 7);
			this._layoutPanel.Controls.Add(this._btnOK, 1, 6);
			this._layoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._layoutPanel.Location = new System.Drawing.Point(0, 0);
			this._layoutPanel.MinimumSize = new System.Drawing.Size(200, 182);
			this._layoutPanel.Name = "_layoutPanel";
			this._layoutPanel.RowCount = 8;
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 13F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 23F));
			this._layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this._layoutPanel.Size = new System.Drawing.Size(214, 195);
			this._layoutPanel.TabIndex = 2;
			// 
			// _btnModify
			// 
			this._btnModify.Dock = System.Windows.Forms.DockStyle.Fill;
			this._btnModify.Enabled = false;
			this._btnModify.Location = new System.Drawing.Point(121, 29);
			this._btnModify.Name = "_btnModify";
			this._btnModify.Size = new System.Drawing.Size(90, 20);
			this._btnModify.TabIndex = 3;
			this._btnModify.Text = "Modify";
			this._btnModify.UseVisualStyleBackColor = true;
			this._btnModify.Click += new System.EventHandler(this._btnModify_Click);
			// 
			// _btnAdd
			// 
			this._btnAdd.Dock = System.Windows.Forms.DockStyle.Fill;
			this._btnAdd.Enabled = false;
			this._btnAdd.Location = new System.Drawing.Point(121, 3);
			this._btnAdd.Name = "_btnAdd";
			this._btnAdd.Size = new System.Drawing.Size(90, 20);
			this._btnAdd.TabIndex = 2;
			this._btnAdd.Text = "Add";
			this._btnAdd.UseVisualStyleBackColor = true;
			this._btnAdd.Click += new System.EventHandler(this._btnAdd_Click);
			// 
			// _btnRemove
			// 
			this._btnRemove.Dock = System.Windows.Forms.DockStyle.Fill;
			this._btnRemove.Enabled = false;
			this._btnRemove.Location = new System.Drawing.Point(121, 55);
			this._btnRemove.Name = "_btnRemove";
			this._btnRemove.Size = new System.Drawing.Size(90, 20);
			this._btnRemove.TabIndex = 4;
			this._btnRemove.Text = "Remove";
			this._btnRemove.UseVisualStyleBackColor = true;
			this._btnRemove.Click += new System.EventHandler(this._btnRemove_Click);
			// 
			// _btnUp
			// 
			this._btnUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._btnUp.Enabled = false;
			this._btnUp.Image = global::GraphComponent.Properties.Resources.up;
			this._btnUp.Location = new System.Drawing.Point(121, 94);
			this._btnUp.Name = "_btnUp";
			this._btnUp.Size = new System.Drawing.Size(21, 21);
			this._btnUp.TabIndex = 5;
			this._btnUp.UseVisualStyleBackColor = true;
			this._btnUp.Visible = false;
			this._btnUp.Click += new System.EventHandler(this._btnUp_Click);
			// 
			// _btnDown
			// 
			this._btnDown.Enabled = false;
			this._btnDown.Image = global::GraphComponent.Properties.Resources.down;
			this._btnDown.Location = new System.Drawing.Point(121, 121);
			this._btnDown.Name = "_btnDown";
			this._btnDown.Size = new System.Drawing.Size(21, 21);
			this._btnDown.TabIndex = 6;
			this._btnDown.UseVisualStyleBackColor = true;
			this._btnDown.Visible = false;
			this._btnDown.Click += new System.EventHandler(this._btnDown_Click);
			// 
			// _chkRelative
			// 
			this._chkRelative.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._chkRelative.AutoSize = true;
			this._chkRelative.Location = new System.Drawing.Point(3, 175);
			this._chkRelative.Name = "_chkRelative";
			this._chkRelative.Size = new System.Drawing.Size(65, 17);
			this._chkRelative.TabIndex = 8;
			this._chkRelative.Text = "Relative";
			this._chkRelative.UseVisualStyleBackColor = true;
			this._chkRelative.Click += new System.EventHandler(this._chkRelative_Click);
			// 
			// _btnOK
			// 
			this._btnOK.Dock = System.Windows.Forms.DockStyle.Fill;
			this._btnOK.Location = new System.Drawing.Point(121, 162);
			this._btnOK.Name = "_btnOK";
			this._layoutPanel.SetRowSpan(this._btnOK, 2);
			this._btnOK.Size = new System.Drawing.Size(90, 30);
			this._btnOK.TabIndex = 7;
			this._btnOK.Text = "OK";
			this._btnOK.UseVisualStyleBackColor = true;
			this._btnOK.Click += new System.EventHandler(this._Close);
			// 
			// CursorsForm
			// 
			this.AcceptButton = this._btnOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(214, 195);
			this.Controls.Add(this._layoutPanel);
			this.MinimumSize = new System.Drawing.Size(222, 222);
			this.Name = "CursorsForm";
			this.Text = "CursorsForm";
			this.Deactivate += new System.EventHandler(this._Close);
			this._layoutPanel.ResumeLayout(false);
			this._layoutPanel.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion
	}
}
