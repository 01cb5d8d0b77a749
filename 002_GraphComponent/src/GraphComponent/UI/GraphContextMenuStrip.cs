namespace GraphComponent.UI {
	using System.Windows.Forms;
}
