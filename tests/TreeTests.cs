/*
 * Tests SimpleTreeView's mouse and arrow-key handling and NodeCollection's upkeep of Parent.
 * TestTree opens up the protected OnMouseDown and ProcessCmdKey so tests can click node bounds and
 * press keys without real input. The assembly attribute runs the tests one at a time.
 */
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
				// Clicks the middle of the given bounds.
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2, 0));
			}

			public void Press(Keys key)
			{
				Message msg = new Message();
				// Only the key matters; the assertion requires the tree to report the key as
				// handled.
				Assert.True(ProcessCmdKey(ref msg, key));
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
				// Node bounds are read only after the tree has been shown and painted.
				form.Show();
				tree.Refresh();

				tree.ClickAt(a.PlusBounds);
				Assert.True(a.IsExpanded);
				tree.Refresh();
				// The scrollable width should grow to the right edge of the newly shown child.
				Assert.Equal(a1.Bounds.Right, tree.AutoScrollMinSize.Width);

				tree.ClickAt(a1.Bounds);
				Assert.Same(a1, tree.Selected);
				// Expanding by the plus sign doesn't count as a selection change, so only the
				// click on A1 does.
				Assert.Equal(1, changed);
			}
		}

		[Fact]
		public void RightAndLeftExpandWalkAndCollapse()
		{
			TestTree tree = new TestTree();
			SimpleTreeNode a1 = new SimpleTreeNode("A1");
			SimpleTreeNode a = new SimpleTreeNode("A", new[] { a1, new SimpleTreeNode("A2") });
			tree.Nodes.Add(a);
			tree.Selected = a;

			// Right expands a collapsed node, then moves to its first child; Left goes from a
			// child to its parent, and then collapses that parent.
			tree.Press(Keys.Right);
			Assert.True(a.IsExpanded);
			Assert.Same(a, tree.Selected);
			tree.Press(Keys.Right);
			Assert.Same(a1, tree.Selected);
			tree.Press(Keys.Left);
			Assert.Same(a, tree.Selected);
			Assert.True(a.IsExpanded);
			tree.Press(Keys.Left);
			Assert.False(a.IsExpanded);
			Assert.Same(a, tree.Selected);
		}

		[Fact]
		public void UpAndDownWalkDrawnRows()
		{
			// A (expanded: A1, A2 (expanded: A2a)), B
			TestTree tree = new TestTree();
			SimpleTreeNode a1 = new SimpleTreeNode("A1");
			SimpleTreeNode a2a = new SimpleTreeNode("A2a");
			SimpleTreeNode a2 = new SimpleTreeNode("A2", new[] { a2a }) { IsExpanded = true };
			SimpleTreeNode a = new SimpleTreeNode("A", new[] { a1, a2 }) { IsExpanded = true };
			SimpleTreeNode b = new SimpleTreeNode("B");
			tree.Nodes.Add(a);
			tree.Nodes.Add(b);

			// Rows in drawn order: depth-first through expanded nodes only.
			SimpleTreeNode[] rows = { a, a1, a2, a2a, b };
			tree.Selected = a;
			for (int i = 1; i < rows.Length; i++)
			{
				tree.Press(Keys.Down);
				Assert.Same(rows[i], tree.Selected);
			}
			for (int i = rows.Length - 2; i >= 0; i--)
			{
				tree.Press(Keys.Up);
				Assert.Same(rows[i], tree.Selected);
			}
			// Up on the first row keeps it selected.
			tree.Press(Keys.Up);
			Assert.Same(a, tree.Selected);

			// With B gone, A2a is the last row, so Down keeps it.
			tree.Nodes.Remove(b);
			tree.Selected = a2a;
			tree.Press(Keys.Down);
			Assert.Same(a2a, tree.Selected);
		}

		[Fact]
		public void NodeCollectionSetsParent()
		{
			// Add and Insert set Parent, and the string indexer finds a node by Name, or returns
			// null.
			SimpleTreeNode owner = new SimpleTreeNode("owner");
			SimpleTreeNode x = new SimpleTreeNode("x") { Name = "x" };
			SimpleTreeNode y = new SimpleTreeNode("y") { Name = "y" };
			owner.Nodes.Add(x);
			owner.Nodes.Insert(0, y);
			Assert.Same(owner, x.Parent);
			Assert.Same(owner, y.Parent);
			Assert.Same(x, owner.Nodes["x"]);
			Assert.Null(owner.Nodes["z"]);

			// A collection without an owning node leaves Parent null; Remove and Clear reset it.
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
