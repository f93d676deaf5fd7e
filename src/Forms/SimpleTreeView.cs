/*
 * A custom-drawn WinForms tree control. SimpleTreeView holds a root NodeCollection of
 * SimpleTreeNode items, and each node holds its own NodeCollection whose Add and Insert set the
 * child's Parent. On each paint the visible nodes are flattened depth-first into PaintNode rows,
 * and MeasureNodes gives every row its Bounds and PlusBounds and sets AutoScrollMinSize. The rows
 * are then drawn shifted by the scroll offsets. Mouse handlers map clicks back through the same
 * offsets and hit-test against the Bounds stored by the last paint, so a paint must run before hit
 * testing works. Arrow keys move the selection or expand and collapse nodes in the order the rows
 * are drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Neurotec.Samples.Forms
{
	public class SimpleTreeView : UserControl
	{
		#region Private fields

		/// <summary>
		/// Backs Selected and may be null, which turns off arrow-key handling in ProcessCmdKey.
		/// </summary>
		private SimpleTreeNode _selected;
		/// <summary>
		/// Scroll offsets in pixels, set by OnScroll and reset to zero in OnPaint when the content
		/// fits. They are used by both TranslateTransform and PointToLocal, so drawing and hit
		/// testing stay aligned.
		/// </summary>
		private int _vscroll;
		private int _hscroll;

		/// <summary>
		/// Cached size of "Ag" in the control font. Empty means it is measured again on the next
		/// paint, as OnFontChanged forces.
		/// </summary>
		private SizeF _textSize = SizeF.Empty;
		#endregion

		#region Public constructors

		public SimpleTreeView()
		{
			InitializeComponent();

			// Makes the control selectable so the Focus() calls in the mouse handlers can give it
			// keyboard focus for the arrow keys.
			SetStyle(ControlStyles.Selectable, true);

			Nodes = new NodeCollection();

			DoubleBuffered = true;
			AutoScroll = true;
		}
		#endregion

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SimpleTreeView
            // 
            this.BackColor = System.Drawing.Color.Transparent;
            this.DoubleBuffered = true;
            this.Name = "SimpleTreeView";
            this.ResumeLayout(false);

        }

		#region Public properties

		/// <summary>
		/// Assigning the current node does nothing. Any other value, null included, raises
		/// SelectedNodeChanged before the repaint is requested.
		/// </summary>
		public SimpleTreeNode Selected
		{
			get { return _selected; }
			set
			{
				if (value != _selected)
				{
					_selected = value;

					if (SelectedNodeChanged != null)
					{
						SelectedNodeChanged(this, EventArgs.Empty);
					}

					Invalidate();
				}
			}
		}

		public NodeCollection Nodes { get; private set; }
		#endregion

		#region Overrides

		/// <summary>
		/// Base is not called, so the mouse wheel does not scroll the view.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
		}

		/// <summary>
		/// Stores the new offset for the scrolled axis. Update then repaints at once, so the rows
		/// move with the scroll bar.
		/// </summary>
		protected override void OnScroll(ScrollEventArgs se)
		{
			base.OnScroll(se);

			if (se.ScrollOrientation == ScrollOrientation.HorizontalScroll)
			{
				_hscroll = se.NewValue;
			}
			else
			{
				_vscroll = se.NewValue;
			}

			Invalidate();
			Update();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// Measurement must come first because it writes the Bounds that painting and later hit
			// tests use.
			List<PaintNode> paintNodes = SelectNodesForPainting(Nodes, 0).ToList();

			AutoScrollMinSize = MeasureNodes(e.Graphics, paintNodes);

			Size size = this.Size;
			Size minSize = AutoScrollMinSize;

			// When the content fits, for example a control 200 high with content 150 high, the
			// stale offset is dropped so rows are not drawn shifted.
			if (size.Width >= minSize.Width)
			{
				_hscroll = 0;
			}

			if (size.Height >= minSize.Height)
			{
				_vscroll = 0;
			}

			// Shifts drawing so rows can be painted at their content coordinates.
			e.Graphics.TranslateTransform(-_hscroll, -_vscroll);

			foreach (PaintNode node in paintNodes)
			{
				node.Paint(this.Size, e.Graphics, this.Font, node.node == Selected);
			}
		}

		/// <summary>
		/// Update forces a paint before the hit test, so the node Bounds are current when
		/// SelectTreeItem reads them.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			Invalidate();
			Update();
			Focus();
			SelectTreeItem(PointToLocal(e.Location));
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);

			Invalidate();
			Update();
			Focus();

			Point point = PointToLocal(e.Location);
			SimpleTreeNode selectedNode = SelectTreeItem(point);
			// Toggles the node returned by SelectTreeItem, whether the click landed on its row or
			// on its expander.
			if (selectedNode != null && selectedNode.HasChildren)
			{
				selectedNode.IsExpanded = !selectedNode.IsExpanded;
				Invalidate();
			}
		}

		/// <summary>
		/// Keys.KeyCode masks off modifiers, so Shift+Down also counts as Down. Returning true
		/// consumes the key.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (Selected != null)
			{
				if ((keyData & Keys.KeyCode) == Keys.Right)
				{
					OnRight();
					return true;
				}
				if ((keyData & Keys.KeyCode) == Keys.Left)
				{
					OnLeft();
					return true;
				}
				if ((keyData & Keys.KeyCode) == Keys.Up)
				{
					OnUp();
					return true;
				}
				if ((keyData & Keys.KeyCode) == Keys.Down)
				{
					OnDown();
					return true;
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
		#endregion

		#region Private methods

		private void CollapseNode(SimpleTreeNode selected)
		{
			selected.IsExpanded = false;
			Selected = selected;
			Invalidate();
		}

		private void ToggleNode(SimpleTreeNode node)
		{
			if (node.HasChildren)
			{
				node.IsExpanded = !node.IsExpanded;
				Invalidate();
			}
		}

		/// <summary>
		/// Searches root nodes in display order and returns the first hit, or null when the point
		/// falls on no row.
		/// </summary>
		private SimpleTreeNode SelectTreeItem(Point location)
		{
			foreach (SimpleTreeNode node in Nodes)
			{
				SimpleTreeNode found = SelectTreeItem(node, location);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// The expander is tested before the row. The row test uses only the vertical range, so a
		/// click anywhere across the row's band selects it. Rows sit 3 pixels apart: a row at y 3
		/// with height 18 ends at 21, and the next starts at 24, so clicks at y 22 or 23 hit
		/// nothing. Children of a collapsed node are not searched because they are not drawn.
		/// </summary>
		private SimpleTreeNode SelectTreeItem(SimpleTreeNode node, Point location)
		{
			if (HitTestExpand(node, location))
			{
				ToggleNode(node);
				return node;
			}
			Rectangle nodeBounds = node.Bounds;
			if (!nodeBounds.IsEmpty && nodeBounds.Y <= location.Y && location.Y <= nodeBounds.Bottom)
			{
				Selected = node;
				return node;
			}
			if (node.IsExpanded)
			{
				foreach (SimpleTreeNode innerNode in node.Nodes)
				{
					SimpleTreeNode found = SelectTreeItem(innerNode, location);
					if (found != null)
						return found;
				}
			}
			return null;
		}

		private void OnLeft()
		{
			// Left collapses an expanded node first. A collapsed node moves to its parent, and a
			// root node stays where it is.
			if (Selected != null)
			{
				if (Selected.IsExpanded)
				{
					CollapseNode(Selected);
				}
				else
				{
					if (Selected.Parent != null)
					{
						Selected = Selected.Parent;
					}
				}
			}
		}

		private void OnRight()
		{
			// The first Right expands a node that has children, and a second Right moves to the
			// first child. A leaf ignores it.
			if (Selected != null)
			{
				if (!Selected.IsExpanded && Selected.HasChildren)
				{
					Selected.IsExpanded = true;
					Invalidate();
				}
				else
				{
					if (Selected.IsExpanded && Selected.HasChildren)
					{
						Selected = Selected.Nodes.First();
					}
				}
			}
		}

		private void OnUp()
		{
			if (Selected != null)
			{
				// Root nodes have no Parent, so their siblings are the control's own Nodes.
				Selected = GetPrevious(Selected, Selected.Parent != null ? Selected.Parent.Nodes : Nodes);
			}
		}

		private void OnDown()
		{
			if (Selected != null)
			{
				// GetNext returns null below the last visible node, so Down at the bottom keeps the
				// selection.
				Selected = GetNext(Selected, Selected.Parent != null ? Selected.Parent.Nodes : Nodes, true) ?? Selected;
			}
		}

		private SimpleTreeNode GetPrevious(SimpleTreeNode target, NodeCollection nodes)
		{
			int index = nodes.IndexOf(target);
			if (index != -1)
			{
				// The first child moves up to its parent. The first root node stays put. Otherwise
				// this moves to the row drawn just above: the last visible descendant of the
				// previous sibling, or that sibling itself when it is collapsed.
				if (index == 0)
				{
					return target.Parent ?? target;
				}
				SimpleTreeNode previous = nodes[index - 1];
				// Descends through expanded last children. For example, with previous sibling A
				// expanded and its last child B also expanded, this lands on B's last child.
				while (previous.IsExpanded && previous.HasChildren)
				{
					previous = previous.Nodes.Last();
				}
				return previous;
			}
			return target;
		}

		private SimpleTreeNode GetNext(SimpleTreeNode target, NodeCollection nodes, bool moveInTargetChildren)
		{
			// Recursive calls pass false, so climbing back to a parent does not re-enter that
			// parent's children. For example, from the last child of the last child of root A, the
			// search climbs to A and returns A's next sibling.
			if (moveInTargetChildren && target.IsExpanded && target.HasChildren)
			{
				return target.Nodes.First();
			}

			int index = nodes.IndexOf(target);
			if (index == -1)
			{
				return null;
			}
			if (index + 1 < nodes.Count)
			{
				return nodes[index + 1];
			}

			SimpleTreeNode parent = target.Parent;
			if (parent == null)
			{
				// Nothing is drawn below the last visible node of the whole tree.
				return null;
			}
			return GetNext(parent, parent.Parent != null ? parent.Parent.Nodes : Nodes, false);
		}

		/// <summary>
		/// Lazy pre-order walk that starts at level 0 for roots and skips the children of collapsed
		/// nodes. OnPaint materialises it once with ToList.
		/// </summary>
		private IEnumerable<PaintNode> SelectNodesForPainting(NodeCollection nodes, int level)
		{
			foreach (SimpleTreeNode node in nodes)
			{
				yield return new PaintNode(node, level);
				if (!node.IsExpanded || !node.HasChildren)
					continue;
				foreach (PaintNode innerNode in SelectNodesForPainting(node.Nodes, level + 1))
				{
					yield return innerNode;
				}
			}
		}

		/// <summary>
		/// Stacks rows top to bottom and returns the furthest right edge of all rows and the bottom
		/// edge of the last row. For example, a text height of 15 gives expanderSize 15. A level 2
		/// node then starts at x = 15 + 6 + 10 = 31. A previous bottom of 40 places the row at y = 43.
		/// </summary>
		private Size MeasureNodes(Graphics g, IEnumerable<PaintNode> nodes)
		{
			int expanderSize = 12;
			Size max = new Size(0, 0);

			if (_textSize.IsEmpty && g != null)
			{
				_textSize = g.MeasureString("Ag", this.Font);
			}

			expanderSize = (int)_textSize.Height;

			foreach (PaintNode paint in nodes)
			{
				SimpleTreeNode node = paint.node;
				int level = paint.level;

				// A node with empty text keeps the "Ag" size, so it still takes up a row. The
				// result is cached in textMeasurement until Text or Font changes.
				SizeF textSize = _textSize;
				if (node.textMeasurement.IsEmpty)
				{
					if (!string.IsNullOrEmpty(node.Text))
					{
						textSize = g != null ? g.MeasureString(node.Text, node.Font ?? Font) : node.textMeasurement;
					}
					node.textMeasurement = textSize;
				}
				else
				{
					textSize = node.textMeasurement;
				}

				int x = (expanderSize + 6 + level * 5);
				// max.Height holds the bottom of the previous row, or 0 before the first row.
				int y = (int)Math.Ceiling(3.0 + max.Height);
				int width = (int)Math.Ceiling(textSize.Width + 3.0);
				int height = (int)Math.Ceiling(textSize.Height + 3.0);
				node.Bounds = new Rectangle(x, y, width, height);
				if (node.HasChildren)
				{
					// The expander is a box expanderSize wide, placed just left of the text and as
					// tall as the row.
					node.PlusBounds = new Rectangle(x - expanderSize, y, expanderSize, height);
				}
				else
				{
					node.PlusBounds = Rectangle.Empty;
				}
				max = new Size(Math.Max(max.Width, x + width), y + height);
			}

			return max;
		}

		/// <summary>
		/// Converts a client point to content coordinates by adding the current scroll offsets.
		/// </summary>
		private Point PointToLocal(Point p)
		{
			return new Point(p.X + _hscroll, p.Y + _vscroll);
		}

		private bool HitTest(Rectangle rect, Point position)
		{
			// Edges are inclusive and an empty rectangle never hits.
			return !rect.IsEmpty && (position.X >= rect.Left && position.X <= rect.Right && position.Y >= rect.Top && position.Y <= rect.Bottom);
		}

		public bool HitTestExpand(SimpleTreeNode node, Point position)
		{
			return HitTest(node.PlusBounds, position);
		}

		public bool HitTest(SimpleTreeNode node, Point position)
		{
			return HitTest(node.Bounds, position);
		}

		/// <summary>
		/// Clears Bounds and text measurements for the whole subtree, including collapsed branches.
		/// </summary>
		private void ResetNodeBounds(SimpleTreeNode node)
		{
			node.Bounds = Rectangle.Empty;
			node.textMeasurement = SizeF.Empty;
			foreach (SimpleTreeNode innerNode in node.Nodes)
			{
				ResetNodeBounds(innerNode);
			}
		}
		#endregion

		protected override void OnFontChanged(EventArgs e)
		{
			// Clears every cache, including those in collapsed branches, so nothing keeps sizes
			// from the old font.
			_textSize = SizeF.Empty;
			foreach (SimpleTreeNode node in Nodes)
			{
				ResetNodeBounds(node);
			}

			base.OnFontChanged(e);
			Invalidate();
		}

		public event EventHandler SelectedNodeChanged;

		/// <summary>
		/// Pairs a node with its depth for one measure and paint pass.
		/// </summary>
		private class PaintNode
		{
			public int level;
			public SimpleTreeNode node;

			public PaintNode(SimpleTreeNode n, int lvl)
			{
				level = lvl;
				node = n;
			}

			public void Paint(Size size, Graphics g, Font f, bool isSelected)
			{
				if (!string.IsNullOrEmpty(node.Text))
				{
					if (isSelected)
					{
						using (SolidBrush back = new SolidBrush(SystemColors.HotTrack))
						{
							// The selection band spans the full control width, not just the text.
							g.FillRectangle(back, 0, node.Bounds.Y, size.Width, node.Bounds.Height);
						}
					}

					using (SolidBrush textBrush = new SolidBrush(isSelected ? Color.White : node.ForeColor))
					using (StringFormat strFmt = new StringFormat())
					{
						strFmt.LineAlignment = StringAlignment.Center;

						g.DrawString(node.Text, node.Font ?? f, textBrush, node.Bounds.X, node.Bounds.Y);
					}
				}

				const float plusMargin = 3.0f;

				if (!node.PlusBounds.IsEmpty)
				{
					using (Pen pen = new Pen(Color.Black, 1.0f))
					{
						Rectangle plus = node.PlusBounds;
						// For example, a 15 by 18 expander gives barLength 9, x 3 and y 4.5. The
						// horizontal bar is always drawn, and the vertical bar only while
						// collapsed, so the mark reads as plus or minus.
						float barLength = Math.Min(plus.Width, plus.Height) - plusMargin * 2;
						float x = (plus.Width - barLength) / 2;
						float y = (plus.Height - barLength) / 2;

						float yBase = plus.Top + plus.Height / 2.0f;
						float xBase = plus.X + plus.Width / 2.0f;

						float strechMagicShift = (float)Math.Sqrt(0.5);
						float magicShift = 2.0f;

						g.DrawLine(pen, plus.Left + x, yBase + strechMagicShift - magicShift, plus.Right - x - strechMagicShift, yBase + strechMagicShift - magicShift);
						if (!node.IsExpanded)
						{
							g.DrawLine(pen, xBase, plus.Top + y + strechMagicShift - magicShift, xBase, plus.Bottom - y - magicShift);
						}
					}
				}
			}
		}
	}

	

	#region node class

	/// <summary>
	/// A tree item that also stores the layout rectangles written during the last paint.
	/// </summary>
	public class SimpleTreeNode
	{
		string _text;
		Font _font;

		public SimpleTreeNode()
			: this(null, null)
		{

		}
		public SimpleTreeNode(string text)
			: this(text, null)
		{
		}

		/// <summary>
		/// Children are added through Nodes.Add, which sets their Parent to this node.
		/// </summary>
		public SimpleTreeNode(string txt, SimpleTreeNode[] nodes)
		{
			Nodes = new NodeCollection(this);
			ForeColor = Color.Black;
			Text = txt;
			if (nodes != null)
			{
				foreach (SimpleTreeNode node in nodes)
				{
					Nodes.Add(node);
				}
			}
		}

		public string Text
		{
			get { return _text; }
			set
			{
				// Only a real change clears Bounds and the cached measurement, which forces
				// remeasurement on the next paint.
				if (_text != value)
				{
					_text = value;
					Bounds = Rectangle.Empty;
					textMeasurement = SizeF.Empty;
				}
			}
		}

		public Color ForeColor { get; set; }

		public Font Font
		{
			get { return _font; }
			set
			{
				if (_font != value)
				{
					_font = value;
					Bounds = Rectangle.Empty;
					textMeasurement = SizeF.Empty;
				}
			}
		}

		public object Tag { get; set; }

		public NodeCollection Nodes { get; set; }
		public bool HasChildren { get { return Nodes.Count > 0; } }

		public SimpleTreeNode Parent { get; set; }

		/// <summary>
		/// Both rectangles are in content coordinates. They are written by MeasureNodes and read by
		/// hit testing and PaintNode.
		/// </summary>
		public Rectangle Bounds { get; set; }
		public Rectangle PlusBounds { get; set; }

		/// <summary>
		/// Cached text size. Empty means MeasureNodes measures the text again.
		/// </summary>
		internal SizeF textMeasurement;
		public bool IsExpanded { get; set; }

		public string Name { get; set; }
	}

	/// <summary>
	/// List of child nodes that keeps each child's Parent in step. The owner is null for the
	/// control's root collection, so root nodes get a null Parent, which the navigation code uses
	/// to detect the top level.
	/// </summary>
	public class NodeCollection : ICollection<SimpleTreeNode>
	{
		List<SimpleTreeNode> _items;
		SimpleTreeNode _owner;

		public NodeCollection()
			: this(null)
		{
		}
		public NodeCollection(SimpleTreeNode owner)
		{
			_owner = owner;
			_items = new List<SimpleTreeNode>();
		}

		public int IndexOf(SimpleTreeNode node)
		{
			return _items.IndexOf(node);
		}

		public void Insert(int index, SimpleTreeNode node)
		{
			_items.Insert(index, node);
			node.Parent = _owner;
		}

		public SimpleTreeNode this[int index] { get { return _items[index]; } }

		public SimpleTreeNode this[string name]
		{
			get
			{
				// Returns the first node with a matching Name, or null if none match.
				return _items.FirstOrDefault(x => x.Name == name);
			}
		}

		public void RemoveAll(IEnumerable<SimpleTreeNode> values)
		{
			// Items not in this collection are skipped because Remove returns false for them.
			foreach (SimpleTreeNode item in values)
			{
				Remove(item);
			}
		}
		#region ICollection<SimpleTreeNode> Members

		public void Add(SimpleTreeNode item)
		{
			_items.Add(item);
			item.Parent = _owner;
		}

		public void Clear()
		{
			// Detaches every child from its parent before emptying the list.
			foreach (SimpleTreeNode item in _items)
			{
				item.Parent = null;
			}
			_items.Clear();
		}

		public bool Contains(SimpleTreeNode item)
		{
			return _items.Contains(item);
		}

		public void CopyTo(SimpleTreeNode[] array, int arrayIndex)
		{
			_items.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(SimpleTreeNode item)
		{
			bool removed = _items.Remove(item);
			// Parent is cleared only when the item was actually present.
			if (removed) item.Parent = null;
			return removed;
		}
		#endregion
		#region IEnumerable<SimpleTreeNode> Members

		public IEnumerator<SimpleTreeNode> GetEnumerator()
		{
			return _items.GetEnumerator();
		}
		#endregion
		#region IEnumerable Members
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}
		#endregion
	}
	#endregion

}
