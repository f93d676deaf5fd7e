/*
 * Keeps per-source display state for a surveillance view: CreateScenes builds one SceneInfo per
 * configured source, with its zones, and hands the list to the view. Frame, subject and motion
 * events are routed by source index into the matching SceneInfo, so CreateScenes must run first,
 * and Clear blanks and detaches the view. Each frame trims two timestamp queues to a sliding
 * window, while CleanSceneInfo separately prunes old subjects and track rectangles against the
 * last frame time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Neurotec.Images;
using Neurotec.Surveillance;

namespace Neurotec.Samples.Code
{
	public class SceneInfo
	{
		public SceneInfo()
		{
			DisplayTime = 250;
			FramesInRealTime = new Queue<DateTime>();
			FramesInTime = new Queue<DateTime>();

			Subjects = new Dictionary<long, SubjectInfo>();
			Zones = new List<ZoneRecord>();
		}

		#region Properties

		public int DisplayTime { get; set; }
		public bool DisplayTrackLine { get; set; }
		public int TrackLineDisplayTime { get; set; }
		public double FpsMeasureTime { get; set; }
		public bool IsMotionDetectionStarted { get; set; }
		public NSurveillanceSource Source { get; set; }
		public int SourceIndex { get; set; }

		public SubjectInfo Selected { get; set; }

		public Queue<DateTime> FramesInTime { get; private set; }
		public Queue<DateTime> FramesInRealTime { get; private set; }

		public DateTime LastFrameTime { get; set; }

		public Dictionary<long, SubjectInfo> Subjects { get; set; }
		public List<ZoneRecord> Zones { get; set; }

		#endregion Properties

		/// <summary>
		/// Removes subjects marked disappeared whose timestamp is more than 5 seconds before
		/// LastFrameTime, then trims each remaining track queue. Keys are collected first because
		/// removing from the dictionary while enumerating it would throw.
		/// </summary>
		public void CleanSceneInfo()
		{
			List<long> toDelete = new List<long>();

			foreach (KeyValuePair<long, SubjectInfo> pair in Subjects)
			{
				SubjectInfo si = pair.Value;
				if (si.Disappeared)
				{
					TimeSpan ts = LastFrameTime - si.TimeStamp;

					if (ts.TotalSeconds > 5)
					{
						toDelete.Add(pair.Key);
					}
				}
			}

			foreach (long id in toDelete)
			{
				Subjects.Remove(id);
			}

			foreach (SubjectInfo si in Subjects.Values)
			{
				// Only the front is checked, so popping stops at the first rectangle within
				// TrackLineDisplayTime; with 1000 ms, a rectangle 1200 ms older than the last
				// frame is dropped.
				while (si.RectanglesInTime.Count > 0)
				{
					TrackedRectangle tr = si.RectanglesInTime.Peek();

					TimeSpan ts = LastFrameTime - tr.TimeStamp;

					if ((int)ts.TotalMilliseconds <= TrackLineDisplayTime)
					{
						break;
					}

					si.RectanglesInTime.Dequeue();
				}
			}
		}
	}

	public class SceneInfoCollection : List<SceneInfo>
	{}

	public class SceneManager
	{
		public const double FpsMeasureTime = 3.0;

		#region Construction

		public SceneManager()
		{
			Items = new SceneInfoCollection();
		}

		#endregion Construction

		#region Properties

		public SceneInfoCollection Items { get; private set; }

		public Forms.ISurveillanceView View { get; private set; }

		#endregion Properties

		#region Methods

		public void CreateScenes(SurveillanceConfig config, Forms.ISurveillanceView view)
		{
			Clear();

			NSurveillance.SourceCollection sc = config.Surveillance.Sources;
			ZoneDictionary zd = config.Zones;

			View = view;

			// Scene index equals source index, which the event handlers later use to look up
			// Items.
			for (int i = 0; i < sc.Count; i++)
			{
				SceneInfo sceneInfo = new SceneInfo()
				{
					SourceIndex = i,
					Source = sc[i],
					DisplayTime = SurveillanceConfig.MiscDisplayTime,
					DisplayTrackLine = SurveillanceConfig.MiscDisplaySubjectTrackLine,
					TrackLineDisplayTime = SurveillanceConfig.MiscDisplaySubjectTrackLineTime,
					FpsMeasureTime = FpsMeasureTime,
				};

				foreach (NSurveillanceZone z in sc[i].Zones)
				{
					sceneInfo.Zones.Add(zd.Get(i, z.Id));
				}

				Items.Add(sceneInfo);
			}

			view.SetScenes(Items);
		}

		public void Clear()
		{
			// Items.Count is read before Items.Clear, so every image slot on the old view is
			// blanked before it is released.
			if (View != null)
			{
				for (int i = 0; i < Items.Count; i++)
				{
					View.SetImage(i, null);
				}

				View.SetScenes(null);
			}

			View = null;

			Items.Clear();
		}

		/// <summary>
		/// Only the scene whose index matches si.SourceIndex keeps the selection; passing null
		/// clears it everywhere.
		/// </summary>
		public void SetSelectedSubject(SubjectInfo si)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				Items[i].Selected = null;

				if ((si != null) && (si.SourceIndex == i))
				{
					Items[i].Selected = si;
				}
			}
		}

		public void OnFrameCaptured(int sourceIndex, DateTime timeStamp, NImage image)
		{
			SceneInfo sceneInfo = Items[sourceIndex];

			DateTime now = DateTime.Now.ToUniversalTime();

			// Stream timestamps and wall-clock UTC arrival times are kept in separate windows,
			// each limited to FpsMeasureTime (3 s).
			sceneInfo.FramesInTime.Enqueue(timeStamp);
			sceneInfo.FramesInRealTime.Enqueue(now);
			sceneInfo.LastFrameTime = timeStamp;

			// Peek never sees an empty queue because the frame just enqueued has age zero; with
			// frames at 0, 1, 2.5 and 3.2 s, only the one at 0 is dropped.
			while (true)
			{
				TimeSpan ts = timeStamp - sceneInfo.FramesInTime.Peek();

				if (ts.TotalSeconds <= FpsMeasureTime)
				{
					break;
				}

				sceneInfo.FramesInTime.Dequeue();
			}

			while (true)
			{
				TimeSpan ts = now - sceneInfo.FramesInRealTime.Peek();
				if (ts.TotalSeconds <= FpsMeasureTime)
				{
					break;
				}

				sceneInfo.FramesInRealTime.Dequeue();
			}

			// View must be set, so frames are only valid between CreateScenes and Clear.
			View.SetImage(sourceIndex, image);
		}

		// subject events
		public void OnSubjectAppeared(SubjectInfo si)
		{
			if (si == null) throw new ArgumentNullException("si");

			SceneInfo sceneInfo = Items[si.SourceIndex];
			// Dictionary.Add throws if the same UniqueId is added twice to one scene.
			sceneInfo.Subjects.Add(si.UniqueId, si);
		}

		public void OnSubjectTrack(SubjectInfo si)
		{
			if (si == null) throw new ArgumentNullException("si");
		}

		public void OnMotionDetectionStarted(int sourceIndex)
		{
			SceneInfo sceneInfo = Items[sourceIndex];
			sceneInfo.IsMotionDetectionStarted = true;
		}

		#endregion Methods

		#region Utility

		public void RemoveSubject(SubjectInfo si)
		{
			if (si == null) throw new ArgumentNullException("si");

			// Out-of-range source indexes are ignored here, unlike the event handlers, which index
			// Items directly.
			if (si.SourceIndex < Items.Count)
			{
				SceneInfo sceneInfo = Items[si.SourceIndex];
				sceneInfo.Subjects.Remove(si.UniqueId);
			}
		}

		#endregion Utility
	}

	public struct TrackedRectangle
	{
		public DateTime TimeStamp { get; set; }
		public Rectangle Rectangle { get; set; }
	}
}
