/*
 * Lets the user choose which channels of each generator are enabled, using a two-level check tree
 * built from the device manager's generators and their channels. Each node's Tag holds its
 * Generator or Channel. The check handler keeps a generator's box in step with its channels, but
 * nothing is written back while boxes are toggled; only OK copies the channel boxes into
 * Channel.Enabled.
 */
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Generators.Device;

namespace Generators.View
{
	public partial class DeviceSelectDialog
	{
		public DeviceSelectDialog()
		{
			InitializeComponent();
			Owner = System.Windows.Application.Current.MainWindow;
			FillDeviceTree();
		}

		private static void EnableItem(TreeNode node, bool enable)
		{
			if (node.Tag is Channel item)
				item.Enabled = enable;
		}

		private void FillDeviceTree()
		{
			var generators = App.CurrentApp.DeviceManager.Generators;
			foreach (var generator in generators)
			{
				var genNode = new TreeNode
				{
					Tag = generator,
					Text = generator.FullName,
				};
				// A generator starts checked when at least one of its channels is enabled; for
				// example, channels off, on, off give true.
				var isChecked = false; ;
				foreach (var channel in generator.Channels)
				{
					var chNode = new TreeNode(channel.Name)
					{
						Checked = channel.Enabled,
						Text = channel.Name,
						Tag = channel,
					};
					genNode.Nodes.Add(chNode);
					isChecked |= channel.Enabled;
				}
				genNode.Checked = isChecked;
				TreeView.Nodes.Add(genNode);
			}
			TreeView.ExpandAll();
		}

		private void ButtonOk_OnClick(object sender, RoutedEventArgs e)
		{
			foreach (TreeNode genNode in TreeView.Nodes)
			{
				foreach (TreeNode chNode in genNode.Nodes)
				{
					if (chNode.Checked)
						EnableItem(chNode, true);
				}

				foreach (TreeNode chNode in genNode.Nodes)
				{
					if(!chNode.Checked)
						EnableItem(chNode, false);
				}
			}
			DialogResult = true;
			Close();
		}

		private void TreeView_OnAfterCheck(object sender, TreeViewEventArgs e)
		{
			if (e.Node.Parent == null)
			{
				if (e.Node.Checked)
				{
					// Checking a generator that has no checked channels turns all its channels on;
					// if some are already checked, they stay as they are.
					var anyNodeChecked = e.Node.Nodes.OfType<TreeNode>().Any(node => node.Checked);
					if (!anyNodeChecked)
					{
						foreach (TreeNode node in e.Node.Nodes)						
						{
							if (node.Tag is Channel)						
								node.Checked = true;							
						}							
					}					
				}				
				else
				{
					foreach (TreeNode node in e.Node.Nodes)						
						node.Checked = false;					
				}				
			}
			else
			{
				// A channel drives its generator only when it is the sole checked channel:
				// checking it checks the generator, and unchecking it unchecks the generator.
				var anyNodeChecked =
					e.Node.Parent.Nodes.Cast<TreeNode>().Any(node => !ReferenceEquals(node, e.Node) && node.Checked);
				if (!anyNodeChecked && e.Node.Parent.Checked != e.Node.Checked)
					e.Node.Parent.Checked = e.Node.Checked;
			}
		}

		private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
