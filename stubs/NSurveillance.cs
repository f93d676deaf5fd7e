// Stand-in for the surveillance engine SDK, which can't be had here: only the members that the
// library calls, plus what a caller needs to fill them.
using System.Collections.Generic;

namespace Neurotec.Surveillance
{
	public enum NSurveillanceZoneType
	{
		Region,
		Line
	}

	public class NSurveillanceZone
	{
		public string Id { get; set; }
	}

	public class NSurveillanceSource
	{
		public NSurveillanceSource()
		{
			Zones = new List<NSurveillanceZone>();
		}

		public List<NSurveillanceZone> Zones { get; private set; }
	}

	public class NSurveillance
	{
		public NSurveillance()
		{
			Sources = new SourceCollection();
		}

		public SourceCollection Sources { get; private set; }

		public class SourceCollection
		{
			private readonly List<NSurveillanceSource> _items = new List<NSurveillanceSource>();

			public int Count
			{
				get { return _items.Count; }
			}

			public NSurveillanceSource this[int index]
			{
				get { return _items[index]; }
			}

			public void Add(NSurveillanceSource source)
			{
				_items.Add(source);
			}
		}
	}
}
