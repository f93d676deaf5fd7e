/*
 * Reads zone records from zones.xml, grouped into one array per source number, and either paints
 * them in an OpenGL window (first argument "gl") or runs the WinForms form. MainForm builds an
 * engine object with one source per zone group, has SceneManager create the scenes and hand them
 * to a SceneView, and then drives the scenes from a 100 ms timer. On each tick the timer feeds a
 * frame, starts motion detection, creates, moves and ends one subject per scene, cleans the scene
 * and prunes the tree to match. SceneView and the GL window both give each source its own 400×300
 * strip, shifted right by the source index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Neurotec.Images;
using Neurotec.Samples.Code;
using Neurotec.Samples.Forms;
using Neurotec.Surveillance;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace Neurotec.Samples
{
	/// <summary>
	/// Does the caller's part for the library: reads the zones, builds the engine stand-in's
	/// sources, has SceneManager create the scenes and plays the engine's events from a timer.
	/// With the argument "gl" it paints the zones with OpenGL instead.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Size of one source's strip; total widths scale with the source count, e.g. two sources
		/// give an 800 px wide scene area.
		/// </summary>
		public const int SceneWidth = 400;
		public const int SceneHeight = 300;

		[STAThread]
		public static void Main(string[] args)
		{
			ZoneDictionary zones = ReadZones(Path.Combine(Application.StartupPath, "zones.xml"));
			if (args.Length > 0 && args[0] == "gl")
			{
				RunGL(zones);
				return;
			}
			Application.Run(new MainForm(zones));
		}

		private static ZoneDictionary ReadZones(string fileName)
		{
			XmlDocument document = new XmlDocument();
			document.Load(fileName);
			XmlSerializer serializer = new XmlSerializer(typeof(ZoneRecord));

			ZoneDictionary zones = new ZoneDictionary();
			// Groups the root's Zone elements by their integer Source attribute, and a Source that
			// isn't an integer makes int.Parse throw; later code indexes sources 0 to Count-1, so
			// the keys should be consecutive from 0.
			foreach (IGrouping<int, XmlElement> source in document.DocumentElement.SelectNodes("Zone").Cast<XmlElement>().GroupBy(x => int.Parse(x.GetAttribute("Source"))))
			{
				// Each source keeps its zones in document order.
				zones[source.Key] = source.Select(x => ReadZone(serializer, x)).ToArray();
			}
			return zones;
		}

		private static ZoneRecord ReadZone(XmlSerializer serializer, XmlElement element)
		{
			// ReadXml ignores Source and Points, and keeps the default Points.
			ZoneRecord zone = (ZoneRecord)serializer.Deserialize(new XmlNodeReader(element));
			// Points is a space-separated list of "x,y" pairs, e.g. "10,10 90,10 10,90" gives
			// three points; any pair without two integers makes parsing throw.
			zone.Points = element.GetAttribute("Points").Split(' ').Select(x => x.Split(',')).Select(x => new Point(int.Parse(x[0]), int.Parse(x[1]))).ToArray();
			return zone;
		}

		private static void RunGL(ZoneDictionary zones)
		{
			int width = SceneWidth * zones.Count;
			// Shared by both handlers: Load creates the framebuffer and RenderFrame reuses it.
			int framebuffer = 0;
			// Asks for 32-bit color, a 24-bit depth and an 8-bit stencil buffer in a window that
			// can't be resized.
			using (GameWindow window = new GameWindow(width, SceneHeight, new GraphicsMode(new ColorFormat(32), 24, 8), "Zones (OpenGL)", GameWindowFlags.FixedWindow))
			{
				window.Load += delegate
				{
					// OpenTK 2.0 on X11 leaves the stencil size out of its framebuffer choice, so the
					// zones are drawn into a framebuffer object that has a stencil buffer, then copied.
					framebuffer = GL.GenFramebuffer();
					GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
					// A color renderbuffer and then a combined depth-stencil one, each the size of
					// the whole window.
					foreach (RenderbufferStorage storage in new[] { RenderbufferStorage.Rgba8, RenderbufferStorage.Depth24Stencil8 })
					{
						GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, GL.GenRenderbuffer());
						GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, storage, width, SceneHeight);
						// The renderbuffer name isn't kept, so the currently bound one is read
						// back to attach it.
						GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, storage == RenderbufferStorage.Rgba8 ? FramebufferAttachment.ColorAttachment0 : FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, GL.GetInteger(GetPName.RenderbufferBinding));
					}
					GL.Viewport(0, 0, width, SceneHeight);
					GL.MatrixMode(MatrixMode.Projection);
					// Top 0 and bottom SceneHeight put the origin at the top left, the same as the
					// GDI+ coordinates the zones use.
					GL.Ortho(0, width, SceneHeight, 0, -1, 1);
					GL.MatrixMode(MatrixMode.Modelview);
					// Alpha blending lets partly transparent zone fills show what lies beneath.
					GL.Enable(EnableCap.Blend);
					GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
				};
				window.RenderFrame += delegate
				{
					// Draws into the offscreen framebuffer; the read target stays bound to it from
					// Load, which the blit below relies on.
					GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, framebuffer);
					GL.ClearColor(Color.DimGray);
					GL.Clear(ClearBufferMask.ColorBufferBit);
					foreach (KeyValuePair<int, ZoneRecord[]> source in zones)
					{
						GL.LoadIdentity();
						// Shifts each source into its own strip, e.g. source 1 starts at x = 400.
						GL.Translate(source.Key * SceneWidth, 0, 0);
						foreach (ZoneRecord zone in source.Value)
						{
							zone.PaintZoneGL();
						}
					}
					GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
					// Copies the finished color image from the offscreen framebuffer to the window
					// before the swap.
					GL.BlitFramebuffer(0, 0, width, SceneHeight, 0, 0, width, SceneHeight, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
					window.SwapBuffers();
				};
				window.Run(10);
			}
		}
	}

	/// <summary>
	/// The tree of scenes, their zones and subjects, beside the view, with the engine's part
	/// played from a timer.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Ticks a subject moves before it is marked disappeared; at 100 ms per tick that is six
		/// seconds.
		/// </summary>
		private const int StepsShown = 60;

		private SceneManager _manager;
		private SimpleTreeView _tree;
		private Timer _timer;
		private SubjectInfo[] _subjects;
		private int[] _steps;
		/// <summary>
		/// Shared by all scenes, so subject ids run 1, 2, 3, … across the form's whole life.
		/// </summary>
		private long _lastId;

		public MainForm(ZoneDictionary zones)
		{
			Text = "Surveillance example";
			// Room for the 200 px tree plus one strip per source.
			ClientSize = new Size(200 + Program.SceneWidth * zones.Count, Program.SceneHeight);
			SceneView view = new SceneView() { Dock = DockStyle.Fill };
			_tree = new SimpleTreeView() { Dock = DockStyle.Left, Width = 200 };
			// The filling view is added before the left-docked tree so the tree takes its 200 px
			// first and the view gets the rest.
			Controls.Add(view);
			Controls.Add(_tree);

			NSurveillance surveillance = new NSurveillance();
			// Indexes zones by 0 to Count-1, giving each engine source one zone for each record,
			// with the same Id.
			for (int i = 0; i < zones.Count; i++)
			{
				NSurveillanceSource source = new NSurveillanceSource();
				foreach (ZoneRecord zone in zones[i])
				{
					source.Zones.Add(new NSurveillanceZone() { Id = zone.Id });
				}
				surveillance.Sources.Add(source);
			}
			_manager = new SceneManager();
			_manager.CreateScenes(new SurveillanceConfig() { Surveillance = surveillance, Zones = zones }, view);

			foreach (SceneInfo scene in _manager.Items)
			{
				// One node per scene, labelled from 1, with a child per zone; subject nodes are
				// appended under it later.
				_tree.Nodes.Add(new SimpleTreeNode("Scene " + (scene.SourceIndex + 1), scene.Zones.Select(x => new SimpleTreeNode(x.Id)).ToArray()) { IsExpanded = true });
			}
			_tree.SelectedNodeChanged += delegate
			{
				// Zone nodes carry no SubjectInfo tag, so selecting one, or nothing, clears the
				// selected subject.
				_manager.SetSelectedSubject(_tree.Selected != null ? _tree.Selected.Tag as SubjectInfo : null);
			};

			// One current subject and one step counter per scene, indexed like Items.
			_subjects = new SubjectInfo[_manager.Items.Count];
			_steps = new int[_manager.Items.Count];
			_timer = new Timer() { Interval = 100 };
			_timer.Tick += OnTick;
			_timer.Start();
			// Stops the timer before Clear so no tick feeds scenes once they are cleared.
			FormClosed += delegate
			{
				_timer.Stop();
				_manager.Clear();
			};
		}

		/// <summary>
		/// A frame per scene, and per scene a subject that appears, moves for StepsShown frames,
		/// disappears and is dropped by CleanSceneInfo five seconds later.
		/// </summary>
		private void OnTick(object sender, EventArgs e)
		{
			// One timestamp serves every scene in this tick.
			DateTime now = DateTime.Now;
			for (int i = 0; i < _manager.Items.Count; i++)
			{
				SceneInfo scene = _manager.Items[i];
				_manager.OnFrameCaptured(i, now, new NImage());
				if (!scene.IsMotionDetectionStarted)
				{
					_manager.OnMotionDetectionStarted(i);
				}

				// A new subject starts once the previous one was marked disappeared on an earlier
				// tick.
				if (_subjects[i] == null || _subjects[i].Disappeared)
				{
					_subjects[i] = new SubjectInfo() { UniqueId = ++_lastId, SourceIndex = i, TimeStamp = now };
					_steps[i] = 0;
					_manager.OnSubjectAppeared(_subjects[i]);
					_tree.Nodes[i].Nodes.Add(new SimpleTreeNode("Subject " + _lastId) { Tag = _subjects[i] });
				}

				SubjectInfo subject = _subjects[i];
				// Post-increment: the first tick of a subject uses step 0.
				int step = _steps[i]++;
				if (step < StepsShown)
				{
					// A 30×60 box moving 5 px right per step, from x = 20 to 20 + 59·5 = 315, and
					// swinging up to 60 px about y = 110, phase-shifted by scene; it stays inside
					// the 400×300 strip.
					Rectangle rectangle = new Rectangle(20 + step * 5, 110 + (int)(60 * Math.Sin(step / 8.0 + i)), 30, 60);
					subject.RectanglesInTime.Enqueue(new TrackedRectangle() { TimeStamp = now, Rectangle = rectangle });
					subject.TimeStamp = now;
					_manager.OnSubjectTrack(subject);
				}
				else
				{
					// Step 60, the 61st tick, ends the subject; the timestamp marks when it
					// disappeared.
					subject.Disappeared = true;
					subject.TimeStamp = now;
				}

				scene.CleanSceneInfo();
				// Subject nodes whose subject left scene.Subjects are collected into a list first
				// so the tree isn't changed while being enumerated; zone nodes, untagged, are
				// kept.
				List<SimpleTreeNode> dropped = _tree.Nodes[i].Nodes.Where(x => x.Tag is SubjectInfo && !scene.Subjects.ContainsValue((SubjectInfo)x.Tag)).ToList();
				_tree.Nodes[i].Nodes.RemoveAll(dropped);
				// A removed node can't stay selected.
				if (dropped.Contains(_tree.Selected))
				{
					_tree.Selected = null;
				}
			}
			_tree.Invalidate();
		}
	}

	/// <summary>
	/// The example's ISurveillanceView: paints each scene in its own area.
	/// </summary>
	public class SceneView : Control, ISurveillanceView
	{
		/// <summary>
		/// Null until SetScenes, and OnPaint draws nothing meanwhile.
		/// </summary>
		private SceneInfoCollection _scenes;

		public SceneView()
		{
			// Double buffering avoids flicker from repaints ten times a second.
			DoubleBuffered = true;
			BackColor = Color.Black;
		}

		public void SetScenes(SceneInfoCollection scenes)
		{
			_scenes = scenes;
			Invalidate();
		}

		/// <summary>
		/// The image isn't drawn; its arrival only triggers a repaint.
		/// </summary>
		public void SetImage(int sourceIndex, NImage image)
		{
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (_scenes == null)
			{
				return;
			}

			Graphics g = e.Graphics;
			foreach (SceneInfo scene in _scenes)
			{
				// Resets before each scene so the offsets don't add up.
				g.ResetTransform();
				g.TranslateTransform(scene.SourceIndex * Program.SceneWidth, 0);
				g.FillRectangle(Brushes.DimGray, 2, 2, Program.SceneWidth - 4, Program.SceneHeight - 4);
				foreach (ZoneRecord zone in scene.Zones)
				{
					zone.PaintZone(g);
				}

				foreach (SubjectInfo subject in scene.Subjects.Values)
				{
					// Last() below would throw on a subject with no rectangles.
					if (subject.RectanglesInTime.Count == 0)
					{
						continue;
					}
					// Box centers, e.g. (20, 110, 30, 60) gives (35, 140).
					Point[] centers = subject.RectanglesInTime.Select(x => new Point(x.Rectangle.X + x.Rectangle.Width / 2, x.Rectangle.Y + x.Rectangle.Height / 2)).ToArray();
					// DrawLines needs at least two points.
					if (scene.DisplayTrackLine && centers.Length > 1)
					{
						g.DrawLines(Pens.White, centers);
					}
					g.DrawRectangle(subject == scene.Selected ? Pens.Red : Pens.Yellow, subject.RectanglesInTime.Last().Rectangle);
				}

				// The rate is the number of frames kept in the measuring window divided by that
				// window's length.
				string caption = string.Format("Source {0}: {1:0.0} fps, motion detection {2}", scene.SourceIndex + 1, scene.FramesInTime.Count / scene.FpsMeasureTime, scene.IsMotionDetectionStarted ? "started" : "not started");
				g.DrawString(caption, Font, Brushes.White, 6, Program.SceneHeight - 22);
			}
		}
	}
}
