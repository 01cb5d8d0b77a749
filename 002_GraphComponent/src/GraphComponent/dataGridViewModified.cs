/*
 * Extends DataGridView with double buffering and a Painting callback run before each base paint.
 */
namespace GraphComponent {
	using System.Windows.Forms;
	public class dataGridViewModified : DataGridView {
		public delegate void delegPainting();
		public delegPainting Painting;

		public dataGridViewModified()
			: base() {
			DoubleBuffered = true;
		}

		protected override void OnPaint(PaintEventArgs e) {
			
			if (Painting != null) {
				Painting();
			}
			
			base.OnPaint(e);
		}
	}
}
