using System;
using System.Collections.Generic;

namespace Neurotec.Samples.Code
{
	/// <summary>
	/// A tracked subject of one source, with its recent rectangles for the track line.
	/// </summary>
	public class SubjectInfo
	{
		public SubjectInfo()
		{
			RectanglesInTime = new Queue<TrackedRectangle>();
		}

		#region Properties

		public long UniqueId { get; set; }
		public int SourceIndex { get; set; }
		public bool Disappeared { get; set; }
		public DateTime TimeStamp { get; set; }

		public Queue<TrackedRectangle> RectanglesInTime { get; private set; }

		#endregion Properties
	}
}
