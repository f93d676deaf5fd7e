// Stand-in for the surveillance engine SDK, which can't be had here: an engine image, of which
// the library only passes references on.
namespace Neurotec.Images
{
	public class NImage
	{
	}
}
