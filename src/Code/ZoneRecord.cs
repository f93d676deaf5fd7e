/*
 * Holds one surveillance zone (a polygon or polyline with colour, access rule and fill settings),
 * filled from XML attributes, and draws it through either OpenGL immediate mode or a
 * System.Drawing Graphics. Both paint methods follow the same branches: filled regions are painted
 * as solid polygons, and everything else is outlined. Lines with a one-way access rule also get an
 * arrow at the midpoint of each segment, turned across the segment. ZoneDictionary groups zone
 * arrays under integer keys and finds a zone by its Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Neurotec.Surveillance;
using OpenTK.Graphics.OpenGL;

namespace Neurotec.Samples.Code
{
	[XmlRoot("Zone")]
	public class ZoneRecord : IXmlSerializable
	{
		#region Static fields

		/// <summary>
		/// Arrow outline in local coordinates, pointing along +X and spanning -25..25 by -15..15,
		/// so it can be translated and rotated onto a segment midpoint.
		/// </summary>
		private static readonly Point[] ArrowPoints = new Point[]
		{
			new Point(-25, -5), new Point(5, -5), new Point(5, -15), new Point(25, 0), new Point(5, 15), new Point(5, 5), new Point(-25, 5)
		};

		/// <summary>
		/// Traced through GetBounds this gives the rectangle (-25, -15, 50, 30).
		/// </summary>
		private static readonly Rectangle ArrowBounds = GetBounds(ArrowPoints);

		#endregion

		/// <summary>
		/// Region bounds for the OpenGL fill, computed on the first filled paint and then reused.
		/// </summary>
		private Rectangle? _bounds = null;

		public ZoneRecord()
		{
			Type = NSurveillanceZoneType.Region;
			Points = new Point[] { new Point(100, 100), new Point(100, 150), new Point(150, 150) };
			Access = ZoneAccess.AnyOne;
			Id = "New zone";
			Color = Color.Orange;
		}

		public ZoneAccess Access { get; set; }

		public NSurveillanceZoneType Type { get; set; }

		public string Id { get; set; }

		public Color Color { get; set; }

		public Point[] Points { get; set; }

		public bool FillZone { get; set; }

		public byte FillZoneMaxAlpha { get; set; }

		/// <summary>
		/// Returns the angle in the range [0, 2π); for example (0,0) to (0,-10) gives atan2 = -π/2,
		/// which becomes 3π/2.
		/// </summary>
		private static double GetLineAngle(Point p1, Point p2)
		{
			float dx = p2.X - p1.X;
			float dy = p2.Y - p1.Y;
			double rad = Math.Atan2(dy, dx);
			if (rad < 0) rad += 2 * Math.PI;

			return rad;
		}

		/// <summary>
		/// Starts from Point.Empty, so the origin is always inside the result: (100,100) and
		/// (150,150) give (0,0,150,150). That still covers the polygon, which is all the stencil
		/// fill needs.
		/// </summary>
		private static Rectangle GetBounds(Point[] points)
		{
			Point p1 = Point.Empty;
			Point p2 = Point.Empty;

			foreach (Point point in points)
			{
				p1.X = Math.Min(p1.X, point.X);
				p1.Y = Math.Min(p1.Y, point.Y);

				p2.X = Math.Max(p2.X, point.X);
				p2.Y = Math.Max(p2.Y, point.Y);
			}

			return new Rectangle(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y);
		}

		private void PaintLinesGL(Point[] points, Color color, byte alpha, bool loop)
		{
			GL.Color4(color.R, color.G, color.B, alpha);
			GL.Enable(EnableCap.LineSmooth);
			GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);

			// LineLoop joins the last point back to the first. LineStrip leaves the shape open.
			GL.Begin(loop ? PrimitiveType.LineLoop : PrimitiveType.LineStrip);
			foreach (Point point in points) GL.Vertex2(point.X, point.Y);
			GL.End();
		}

		/// <summary>
		/// Stencil fill: the triangle fan inverts the stencil bit once per covering triangle, so
		/// pixels covered an odd number of times end at 1. This fills concave polygons by the
		/// even-odd rule, and then the bounding rectangle is coloured only where the bit is 1.
		/// </summary>
		private void FillPolygonGL(Point[] points, Color color, byte alpha, Rectangle bounds)
		{
			// Clears the stencil so bits left by an earlier fill don't change this one.
			GL.Clear(ClearBufferMask.StencilBufferBit);

			GL.Enable(EnableCap.StencilTest);
			GL.ColorMask(false, false, false, false);
			GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Invert);
			GL.StencilFunc(StencilFunction.Always, 0, 1);

			GL.Begin(PrimitiveType.TriangleFan);
			foreach (Point point in points) GL.Vertex2(point.X, point.Y);
			// Repeats the first vertex so the fan's last triangle is closed.
			GL.Vertex2(points[0].X, points[0].Y);
			GL.End();

			GL.ColorMask(true, true, true, true);
			GL.Color4(color.R, color.G, color.B, alpha);
			GL.StencilFunc(StencilFunction.Equal, 1, 1);
			GL.StencilOp(StencilOp.Zero, StencilOp.Zero, StencilOp.Keep);
			GL.Rect(bounds);
			GL.Disable(EnableCap.StencilTest);
		}

		public override string ToString()
		{
			return Id;
		}

		public void PaintZoneGL()
		{
			// The fill alpha is capped by both settings: a max of 80 with a colour alpha of 255
			// gives 80.
			byte alpha = Math.Min(FillZoneMaxAlpha, Color.A);
			if (Points.Length <= 1) return;

			if (Type == NSurveillanceZoneType.Region && FillZone)
			{
				if (!_bounds.HasValue) _bounds = GetBounds(Points);
				FillPolygonGL(Points, Color, alpha, _bounds.Value);
			}
			else
			{
				// Outlines are drawn fully opaque, and the loop is closed only for regions.
				PaintLinesGL(Points, Color, 255, Type == NSurveillanceZoneType.Region);

				if (Type == NSurveillanceZoneType.Line)
				{
					if (Access == ZoneAccess.AllowCrossBackwards || Access == ZoneAccess.AllowCrossForward)
					{
						bool forward = Access == ZoneAccess.AllowCrossForward;
						for (int i = 0; i < Points.Length - 1; i++)
						{
							// For backward crossing the endpoints are swapped, so the arrow faces
							// the other way.
							Point p1 = forward ? Points[i] : Points[i + 1];
							Point p2 = forward ? Points[i + 1] : Points[i];

							PointF point = new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f);
							// Subtracting 90° turns the arrow across the segment. For (0,0)→(10,0)
							// the angle is 0, so the rotation is -90°.
							double angle = (GetLineAngle(p1, p2) - (Math.PI / 2)) * 180 / Math.PI;

							// Push and Pop keep each arrow's transform from adding up over the
							// loop.
							GL.PushMatrix();
							GL.Translate(point.X, point.Y, 0);
							GL.Rotate(angle, 0, 0, 1.0);

							if (FillZone) FillPolygonGL(ArrowPoints, Color, alpha, ArrowBounds);
							else PaintLinesGL(ArrowPoints, Color, Color.A, true);

							GL.PopMatrix();
						}
					}
				}
			}
		}

		public void PaintZone(Graphics g)
		{
			byte alpha = Math.Min(FillZoneMaxAlpha, Color.A);
			if (Points.Length <= 1) return;

			if (Type == NSurveillanceZoneType.Region && FillZone)
			{
				using (SolidBrush solid = new SolidBrush(Color.FromArgb(alpha, Color)))
				{
					g.FillPolygon(solid, Points);
				}
			}
			else
			{
				using (Pen pen = new Pen(Color))
				{
					g.DrawLines(pen, Points);
					// DrawLines leaves the shape open, so regions need this closing edge.
					if (Type == NSurveillanceZoneType.Region && Points.Length > 2) g.DrawLine(pen, Points.First(), Points.Last());
				}

				if (Type == NSurveillanceZoneType.Line)
				{
					if (Access == ZoneAccess.AllowCrossBackwards || Access == ZoneAccess.AllowCrossForward)
					{
						bool forward = Access == ZoneAccess.AllowCrossForward;
						for (int i = 0; i < Points.Length - 1; i++)
						{
							Point p1 = forward ? Points[i] : Points[i + 1];
							Point p2 = forward ? Points[i + 1] : Points[i];
							
							PointF point = new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f);
							double angle = (GetLineAngle(p1, p2) - (Math.PI / 2)) * 180 / Math.PI;

							// Saves the transform, which is restored after the arrow is drawn.
							System.Drawing.Drawing2D.Matrix transform = g.Transform;
							g.TranslateTransform(point.X, point.Y);
							g.RotateTransform((float)angle);

							if (FillZone)
							{
								using (SolidBrush solid = new SolidBrush(Color.FromArgb(alpha, Color)))
								{
									g.FillPolygon(solid, ArrowPoints);
								}
							}
							else
							{
								using (Pen pen = new Pen(Color))
								{
									g.DrawLines(pen, ArrowPoints);
									g.DrawLine(pen, ArrowPoints.First(), ArrowPoints.Last());
								}
							}

							g.Transform = transform;
						}
					}
				}
			}
		}

		#region IXmlSerializable implementation

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Reads only attributes and ignores unknown names. The parses throw on malformed values,
		/// and enum names must match case exactly. Color is hex ARGB, so "FFFF0000" gives opaque
		/// red.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			for (int i = 0; i < reader.AttributeCount; i++)
			{
				reader.MoveToAttribute(i);
				string name = reader.Name;
				string value = reader.Value;

				if (name == "Id") Id = value;
				else if (name == "Type") Type = (NSurveillanceZoneType)Enum.Parse(typeof(NSurveillanceZoneType), value, false);
				else if (name == "Color") Color = Color.FromArgb(int.Parse(value, NumberStyles.HexNumber));
				else if (name == "FillZone") FillZone = bool.Parse(value);
				else if (name == "FillZoneMaxAlpha") FillZoneMaxAlpha = byte.Parse(value);
				else if (name == "Access") Access = (ZoneAccess)Enum.Parse(typeof(ZoneAccess), value, false);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			// Zones can be read from XML, but serializing one throws.
			throw new NotSupportedException();
		}

		#endregion
	}

	public class ZoneDictionary : Dictionary<int, ZoneRecord[]>
	{
		public ZoneRecord Get(int index, string id)
		{
			// Throws if the key is absent or no zone in that array has the Id; with duplicate Ids
			// the first match is returned.
			return this[index].First((x) => x.Id == id);
		}
	}
}
