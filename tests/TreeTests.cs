using System.Drawing;
using System.Windows.Forms;
using Neurotec.Samples.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class TreeTests
	{
		private class TestTree : SimpleTreeView
		{
			public void ClickAt(Rectangle bounds)
			{
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2, 0));
			}
		}

		[Fact]
		public void MouseExpandsAndSelects()
		{
			using (Form form = new Form())
			{
				TestTree tree = new TestTree() { Dock = DockStyle.Fill };
				SimpleTreeNode a1 = new SimpleTreeNode("A1");
				SimpleTreeNode a = new SimpleTreeNode("A", new[] { a1 });
				tree.Nodes.Add(a);
				tree.Nodes.Add(new SimpleTreeNode("B"));
				int changed = 0;
				tree.SelectedNodeChanged += delegate { changed++; };
				form.Controls.Add(tree);
				form.Show();
				tree.Refresh();

				tree.ClickAt(a.PlusBounds);
				Assert.True(a.IsExpanded);
				tree.Refresh();

				tree.ClickAt(a1.Bounds);
				Assert.Same(a1, tree.Selected);
				Assert.Equal(1, changed);
			}
		}

		[Fact]
		public void NodeCollectionSetsParent()
		{
			SimpleTreeNode owner = new SimpleTreeNode("owner");
			SimpleTreeNode x = new SimpleTreeNode("x") { Name = "x" };
			SimpleTreeNode y = new SimpleTreeNode("y") { Name = "y" };
			owner.Nodes.Add(x);
			owner.Nodes.Insert(0, y);
			Assert.Same(owner, x.Parent);
			Assert.Same(owner, y.Parent);
			Assert.Same(x, owner.Nodes["x"]);
			Assert.Null(owner.Nodes["z"]);

			NodeCollection root = new NodeCollection();
			root.Add(owner);
			Assert.Null(owner.Parent);

			Assert.True(owner.Nodes.Remove(x));
			Assert.Null(x.Parent);
			owner.Nodes.Clear();
			Assert.Null(y.Parent);
			Assert.Empty(owner.Nodes);
		}
	}
}
