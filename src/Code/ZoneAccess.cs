namespace Neurotec.Samples.Code
{
	/// <summary>
	/// Which way a line zone may be crossed. The two crossing values draw an arrow on the line.
	/// </summary>
	public enum ZoneAccess
	{
		AnyOne,
		AllowCrossForward,
		AllowCrossBackwards
	}
}
