using Neurotec.Surveillance;

namespace Neurotec.Samples.Code
{
	/// <summary>
	/// The engine and its zones, with the display settings that SceneManager hands each scene.
	/// </summary>
	public class SurveillanceConfig
	{
		static SurveillanceConfig()
		{
			MiscDisplayTime = 250;
			MiscDisplaySubjectTrackLine = true;
			MiscDisplaySubjectTrackLineTime = 2000;
		}

		#region Properties

		public NSurveillance Surveillance { get; set; }
		public ZoneDictionary Zones { get; set; }

		public static int MiscDisplayTime { get; set; }
		public static bool MiscDisplaySubjectTrackLine { get; set; }
		public static int MiscDisplaySubjectTrackLineTime { get; set; }

		#endregion Properties
	}
}
