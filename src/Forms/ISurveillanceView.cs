using Neurotec.Images;
using Neurotec.Samples.Code;

namespace Neurotec.Samples.Forms
{
	/// <summary>
	/// The view that SceneManager hands its scenes and each source's latest image. Null clears them.
	/// </summary>
	public interface ISurveillanceView
	{
		void SetScenes(SceneInfoCollection scenes);
		void SetImage(int sourceIndex, NImage image);
	}
}
