using System.Windows.Forms;

namespace GraphComponent
{
    partial class TableViewerControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

            #region Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._grid = new GraphComponent.TableViewerControl.DataGridViewModified();
            this._vertScrollBar = new System.Windows.Forms.VScrollBar();
            this._menuColumns = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            this._menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._tsmiInsert = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiDelete = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiUndo = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiRedo = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._tsmiClear = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiImport = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiExport = new System.Windows.Forms.ToolStripMenuItem();
            this._tsmiTimeShift = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this._menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // _grid
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToOrderColumns = true;
            this._grid.AllowUserToResizeRows = false;
            this._grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._grid.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Location = new System.Drawing.Point(0, 0);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.ReadOnly = true;
            this._grid.RowHeadersWidth = 30;
            this._grid.ScrollBars = System.Windows.Forms.ScrollBars.Horizontal;
            this._grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this._grid.ShowCellToolTips = false;
            this._grid.Size = new System.Drawing.Size(490, 523);
            this._grid.TabIndex = 0;
            this._grid.VirtualMode = true;
            this._grid.RowHeadersWidthChanged += new System.EventHandler(this._grid_RowHeadersWidthChanged);
            this._grid.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this._grid_CellBeginEdit);
            this._grid.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this._grid_CellEndEdit);
            this._grid.CellToolTipTextNeeded += new System.Windows.Forms.DataGridViewCellToolTipTextNeededEventHandler(this._grid_CellToolTipTextNeeded);
            this._grid.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this._grid_CellValueNeeded);
            this._grid.CellValuePushed += new System.Windows.Forms.DataGridViewCellValueEventHandler(this._grid_CellValuePushed);
            this._grid.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this._grid_ColumnWidthChanged);
            this._grid.SelectionChanged += new System.EventHandler(this._grid_SelectionChanged);
            this._grid.Paint += new System.Windows.Forms.PaintEventHandler(this._grid_Paint);
            this._grid.KeyDown += new System.Windows.Forms.KeyEventHandler(this._grid_KeyDown);
            this._grid.MouseMove += new System.Windows.Forms.MouseEventHandler(this._grid_MouseMove);
            this._grid.MouseUp += new System.Windows.Forms.MouseEventHandler(this._grid_MouseUp);
            this._grid.MouseWheel += new System.Windows.Forms.MouseEventHandler(this._grid_MouseWheel);
            this._grid.Resize += new System.EventHandler(this._grid_Resize);
            // 
            // _vertScrollBar
            // 
            this._vertScrollBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._vertScrollBar.LargeChange = 1;
            this._vertScrollBar.Location = new System.Drawing.Point(490, 0);
            this._vertScrollBar.Maximum = 0;
            this._vertScrollBar.Name = "_vertScrollBar";
            this._vertScrollBar.Size = new System.Drawing.Size(17, 504);
            this._vertScrollBar.TabIndex = 1;
            this._vertScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this._ScrollVertScrollBar);
            // 
            // _menuColumns
            // 
            this._menuColumns.Name = "contextMenuStrip1";
            this._menuColumns.Size = new System.Drawing.Size(61, 4);
            // 
            // _menu
            // 
            this._menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._tsmiClear,
            this._tsmiInsert,
            this._tsmiDelete,
            this.toolStripSeparator1,
            this._tsmiUndo,
            this._tsmiRedo,
            this.toolStripSeparator2,
            this._tsmiTimeShift,
            this.toolStripSeparator3,
            this._tsmiImport,
            this._tsmiExport});
            this._menu.Name = "contextMenuStrip";
            this._menu.Size = new System.Drawing.Size(175, 220);
            // 
            // _menu_tsmiInsert
            // 
            this._tsmiInsert.Name = "_tsmiInsert";
            this._tsmiInsert.ShortcutKeyDisplayString = "Ins";
            this._tsmiInsert.Size = new System.Drawing.Size(174, 22);
            this._tsmiInsert.Text = "Insert";
            this._tsmiInsert.Click += new System.EventHandler(this._tsmiInsert_Click);
            // 
            // _menu_tsmiDelete
            // 
            this._tsmiDelete.Name = "_tsmiDelete";
            this._tsmiDelete.ShortcutKeyDisplayString = "Del";
            this._tsmiDelete.Size = new System.Drawing.Size(174, 22);
            this._tsmiDelete.Text = "Delete";
            this._tsmiDelete.Click += new System.EventHandler(this._tsmiDelete_Click);
            // 
            // _menu_tsmiUndo
            // 
            this._tsmiUndo.Enabled = false;
            this._tsmiUndo.Image = global::GraphComponent.Properties.Resources.undo;
            this._tsmiUndo.Name = "_tsmiUndo";
            this._tsmiUndo.ShortcutKeyDisplayString = "Ctrl-Z";
            this._tsmiUndo.Size = new System.Drawing.Size(174, 22);
            this._tsmiUndo.Text = "Undo";
            this._tsmiUndo.Click += new System.EventHandler(this._tsmiUndo_Click);
            // 
            // _menu_tsmiRedo
            // 
            this._tsmiRedo.Enabled = false;
            this._tsmiRedo.Image = global::GraphComponent.Properties.Resources.redo;
            this._tsmiRedo.Name = "_tsmiRedo";
            this._tsmiRedo.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Z | System.Windows.Forms.Keys.Shift) 
            | System.Windows.Forms.Keys.Control)));
            this._tsmiRedo.Size = new System.Drawing.Size(174, 22);
            this._tsmiRedo.Text = "Redo";
            this._tsmiRedo.Click += new System.EventHandler(this._tsmiRedo_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(171, 6);
            // 
            // _menu_tsmiClear
            // 
            this._tsmiClear.Name = "_tsmiClear";
            this._tsmiClear.Size = new System.Drawing.Size(174, 22);
            this._tsmiClear.Text = "Clear";
            this._tsmiClear.Click += new System.EventHandler(this._tsmiClear_Click);
            // 
            // _menu_tsmiImport
            // 
            this._tsmiImport.Image = global::GraphComponent.Properties.Resources.import;
            this._tsmiImport.Name = "_tsmiImport";
            this._tsmiImport.Size = new System.Drawing.Size(174, 22);
            this._tsmiImport.Text = "Import...";
            this._tsmiImport.Click += new System.EventHandler(this._tsmiImport_Click);
            // 
            // _menu_tsmiExport
            // 
            this._tsmiExport.Image = global::GraphComponent.Properties.Resources.export;
            this._tsmiExport.Name = "_tsmiExport";
            this._tsmiExport.Size = new System.Drawing.Size(174, 22);
            this._tsmiExport.Text = "Export...";
            this._tsmiExport.Click += new System.EventHandler(this._tsmiExport_Click);
            // 
            // _tsmiTimeShift
            // 
            this._tsmiTimeShift.Image = global::GraphComponent.Properties.Resources.XMeasTool;
            this._tsmiTimeShift.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._tsmiTimeShift.Name = "_tsmiTimeShift";
            this._tsmiTimeShift.Size = new System.Drawing.Size(174, 22);
            this._tsmiTimeShift.Text = "Time shift...";
            this._tsmiTimeShift.Click += new System.EventHandler(this._tsmiTimeShift_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(171, 6);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(171, 6);
            // 
            // TableViewerControl
            // 
            this.AllowDrop = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this._vertScrollBar);
            this.Controls.Add(this._grid);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "TableViewerControl";
            this.Size = new System.Drawing.Size(507, 523);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this._menu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

            #endregion

        #region Закрытые поля
        private DataGridViewModified _grid;
        private VScrollBar _vertScrollBar;
        private ContextMenuStrip _menuColumns;
        #endregion

        private ToolTip _toolTip;
        private ContextMenuStrip _menu;
        private ToolStripMenuItem _tsmiInsert;
        private ToolStripMenuItem _tsmiDelete;
        private ToolStripMenuItem _tsmiUndo;
        private ToolStripMenuItem _tsmiRedo;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem _tsmiClear;
        private ToolStripMenuItem _tsmiImport;
        private ToolStripMenuItem _tsmiExport;
        private ToolStripMenuItem _tsmiTimeShift;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
    }
}
