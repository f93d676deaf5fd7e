/*
 * Checks ZoneRecord's XML reading and its painting with GDI+ onto a bitmap and with OpenGL into an
 * offscreen framebuffer. A filled lime triangle is checked inside and outside, and a line zone's
 * arrow direction is checked above and below the line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Neurotec.Samples.Code;
using Neurotec.Surveillance;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace Tests
{
	public class ZoneTests
	{
		private static ZoneRecord Read(string xml)
		{
			// Reads the whole element with the serializer alone, so Points keep their default
			// value.
			return (ZoneRecord)new XmlSerializer(typeof(ZoneRecord)).Deserialize(new StringReader(xml));
		}

		private static ZoneRecord Triangle()
		{
			// Right angle at (10, 10): (25, 25) lies inside, while (70, 70) lies past the edge x +
			// y = 100; full alpha makes the pixel colors exact.
			return new ZoneRecord() { Color = Color.Lime, FillZone = true, FillZoneMaxAlpha = 255, Points = new[] { new Point(10, 10), new Point(90, 10), new Point(10, 90) } };
		}

		[Fact]
		public void ReadXmlReadsEachValue()
		{
			// The color attribute is read as ARGB hex: alpha 255, red 0, green 255, blue 0.
			ZoneRecord zone = Read("<Zone Id=\"Door\" Type=\"Line\" Color=\"FF00FF00\" FillZone=\"true\" FillZoneMaxAlpha=\"80\" Access=\"AllowCrossForward\"/>");
			Assert.Equal("Door", zone.Id);
			Assert.Equal(NSurveillanceZoneType.Line, zone.Type);
			Assert.Equal(Color.FromArgb(255, 0, 255, 0), zone.Color);
			Assert.True(zone.FillZone);
			Assert.Equal(80, zone.FillZoneMaxAlpha);
			Assert.Equal(ZoneAccess.AllowCrossForward, zone.Access);

			// An Access name that isn't in the enum must fail.
			Assert.ThrowsAny<Exception>(() => Read("<Zone Access=\"Sideways\"/>"));
		}

		[Fact]
		public void PaintZoneFillsRegionAndTurnsArrow()
		{
			using (Bitmap bmp = new Bitmap(200, 200))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
				Triangle().PaintZone(g);
				Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(25, 25).ToArgb());
				Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(70, 70).ToArgb());
			}

			// A line from left to right: the forward arrow points up (the angle less 90°), the
			// backward one down.
			foreach (ZoneAccess access in new[] { ZoneAccess.AllowCrossForward, ZoneAccess.AllowCrossBackwards })
			{
				using (Bitmap bmp = new Bitmap(200, 200))
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.White);
					// A horizontal line at y = 100; the arrow is looked for 10 px above and 10 px
					// below it, at x = 90.
					ZoneRecord line = new ZoneRecord() { Type = NSurveillanceZoneType.Line, Access = access, Color = Color.Red, FillZone = true, FillZoneMaxAlpha = 255, Points = new[] { new Point(50, 100), new Point(150, 100) } };
					line.PaintZone(g);
					bool forward = access == ZoneAccess.AllowCrossForward;
					Assert.Equal(forward, bmp.GetPixel(90, 90).ToArgb() == Color.Red.ToArgb());
					Assert.Equal(!forward, bmp.GetPixel(90, 110).ToArgb() == Color.Red.ToArgb());
				}
			}
		}

		[Fact]
		public void PaintZoneGLFillsRegion()
		{
			using (GameWindow window = new GameWindow(100, 100, new GraphicsMode(new ColorFormat(32), 24, 8)))
			{
				// GL calls need the window's context current, since Run is never called.
				window.MakeCurrent();
				// OpenTK 2.0 on X11 leaves the stencil size out of its framebuffer choice, so the
				// zone is drawn into a framebuffer object that has a stencil buffer.
				GL.BindFramebuffer(FramebufferTarget.Framebuffer, GL.GenFramebuffer());
				foreach (RenderbufferStorage storage in new[] { RenderbufferStorage.Rgba8, RenderbufferStorage.Depth24Stencil8 })
				{
					GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, GL.GenRenderbuffer());
					GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, storage, 100, 100);
					GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, storage == RenderbufferStorage.Rgba8 ? FramebufferAttachment.ColorAttachment0 : FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, GL.GetInteger(GetPName.RenderbufferBinding));
				}
				GL.Viewport(0, 0, 100, 100);
				GL.MatrixMode(MatrixMode.Projection);
				GL.LoadIdentity();
				GL.Ortho(0, 100, 100, 0, -1, 1);
				GL.MatrixMode(MatrixMode.Modelview);
				GL.LoadIdentity();
				GL.ClearColor(Color.White);
				GL.Clear(ClearBufferMask.ColorBufferBit);

				Triangle().PaintZoneGL();

				byte[] inside = new byte[4];
				byte[] outside = new byte[4];
				// ReadPixels counts rows from the bottom, so y = 25 from the top is row 100 - 25 =
				// 75.
				GL.ReadPixels(25, 100 - 25, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, inside);
				GL.ReadPixels(70, 100 - 70, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, outside);
				// RGBA bytes for opaque lime.
				Assert.Equal(new byte[] { 0, 255, 0, 255 }, inside);
				Assert.Equal(new byte[] { 255, 255, 255, 255 }, outside);
			}
		}
	}
}
