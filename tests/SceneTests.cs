/*
 * Exercises SceneManager through a view that records each call in order. Create builds two
 * sources, each with the engine zone B, and zone records A and B. The tests check scene creation
 * and clearing, the frame window, and how subjects are added, selected, removed and cleaned up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Neurotec.Images;
using Neurotec.Samples.Code;
using Neurotec.Samples.Forms;
using Neurotec.Surveillance;
using Xunit;

namespace Tests
{
	public class SceneTests
	{
		/// <summary>
		/// Keeps every call, null arguments included, so tests can check both the order and the
		/// values.
		/// </summary>
		private class RecordingView : ISurveillanceView
		{
			public List<SceneInfoCollection> Scenes = new List<SceneInfoCollection>();
			public List<KeyValuePair<int, NImage>> Images = new List<KeyValuePair<int, NImage>>();

			public void SetScenes(SceneInfoCollection scenes)
			{
				Scenes.Add(scenes);
			}

			public void SetImage(int sourceIndex, NImage image)
			{
				Images.Add(new KeyValuePair<int, NImage>(sourceIndex, image));
			}
		}

		private static SceneManager Create(RecordingView view)
		{
			NSurveillance surveillance = new NSurveillance();
			ZoneDictionary zones = new ZoneDictionary();
			// Record A has no matching engine zone; the test below expects each scene to keep only
			// B.
			for (int i = 0; i < 2; i++)
			{
				NSurveillanceSource source = new NSurveillanceSource();
				source.Zones.Add(new NSurveillanceZone() { Id = "B" });
				surveillance.Sources.Add(source);
				zones[i] = new[] { new ZoneRecord() { Id = "A" }, new ZoneRecord() { Id = "B" } };
			}
			SceneManager manager = new SceneManager();
			manager.CreateScenes(new SurveillanceConfig() { Surveillance = surveillance, Zones = zones }, view);
			return manager;
		}

		[Fact]
		public void CreateScenesHandsViewTheScenes()
		{
			RecordingView view = new RecordingView();
			SceneManager manager = Create(view);

			SceneInfoCollection scenes = Assert.Single(view.Scenes);
			Assert.Equal(2, scenes.Count);
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal(i, scenes[i].SourceIndex);
				Assert.Equal("B", Assert.Single(scenes[i].Zones).Id);
				// These display values match SurveillanceConfig's static defaults.
				Assert.Equal(250, scenes[i].DisplayTime);
				Assert.True(scenes[i].DisplayTrackLine);
				Assert.Equal(2000, scenes[i].TrackLineDisplayTime);
				Assert.Equal(SceneManager.FpsMeasureTime, scenes[i].FpsMeasureTime);
			}

			// Clear is expected to hand the view null scenes as a second call and a null image for
			// sources 0 and 1, in that order, and to empty Items.
			manager.Clear();
			Assert.Null(view.Scenes[1]);
			Assert.Equal(new[] { 0, 1 }, view.Images.ConvertAll(x => x.Key));
			Assert.All(view.Images, x => Assert.Null(x.Value));
			Assert.Empty(manager.Items);

			// Looking up an Id that the source lacks must throw InvalidOperationException or a
			// type derived from it.
			Assert.ThrowsAny<InvalidOperationException>(() => new ZoneDictionary() { { 0, new ZoneRecord[0] } }.Get(0, "B"));
		}

		[Fact]
		public void OnFrameCapturedKeepsFramesOfMeasureTime()
		{
			RecordingView view = new RecordingView();
			SceneManager manager = Create(view);
			DateTime start = new DateTime(2020, 1, 1);
			NImage image = new NImage();

			// Frames at 0, 2 and 3.5 s: only the last two are expected to remain in the window.
			manager.OnFrameCaptured(1, start, null);
			manager.OnFrameCaptured(1, start.AddSeconds(2), null);
			manager.OnFrameCaptured(1, start.AddSeconds(3.5), image);

			Assert.Equal(new[] { start.AddSeconds(2), start.AddSeconds(3.5) }, manager.Items[1].FramesInTime);
			Assert.Equal(start.AddSeconds(3.5), manager.Items[1].LastFrameTime);
			Assert.Empty(manager.Items[0].FramesInTime);
			// Each frame passes its image to the view, null included, so the third frame's image
			// is entry 2.
			Assert.Same(image, view.Images[2].Value);
			Assert.Equal(1, view.Images[2].Key);
		}

		[Fact]
		public void SubjectsComeAndGo()
		{
			SceneManager manager = Create(new RecordingView());
			// The subject goes to scene 1, the one its SourceIndex names, under its UniqueId 7.
			SubjectInfo subject = new SubjectInfo() { UniqueId = 7, SourceIndex = 1 };
			manager.OnSubjectAppeared(subject);
			Assert.Same(subject, manager.Items[1].Subjects[7]);
			Assert.Empty(manager.Items[0].Subjects);

			manager.SetSelectedSubject(subject);
			Assert.Null(manager.Items[0].Selected);
			Assert.Same(subject, manager.Items[1].Selected);

			manager.RemoveSubject(subject);
			Assert.Empty(manager.Items[1].Subjects);

			SceneInfo scene = manager.Items[0];
			DateTime now = new DateTime(2020, 1, 1);
			scene.LastFrameTime = now;
			// Limits are inclusive: a subject 5.001 s past LastFrameTime goes while one at exactly
			// 5 s stays, and a rectangle 2001 ms old goes while one at exactly 2000 ms stays.
			SubjectInfo old = new SubjectInfo() { UniqueId = 1, Disappeared = true, TimeStamp = now.AddSeconds(-5.001) };
			SubjectInfo recent = new SubjectInfo() { UniqueId = 2, Disappeared = true, TimeStamp = now.AddSeconds(-5) };
			recent.RectanglesInTime.Enqueue(new TrackedRectangle() { TimeStamp = now.AddMilliseconds(-2001), Rectangle = new Rectangle(1, 1, 1, 1) });
			recent.RectanglesInTime.Enqueue(new TrackedRectangle() { TimeStamp = now.AddMilliseconds(-2000), Rectangle = new Rectangle(2, 2, 2, 2) });
			scene.Subjects.Add(1, old);
			scene.Subjects.Add(2, recent);

			scene.CleanSceneInfo();
			Assert.Equal(new long[] { 2 }, scene.Subjects.Keys);
			Assert.Equal(new Rectangle(2, 2, 2, 2), Assert.Single(recent.RectanglesInTime).Rectangle);
		}
	}
}
