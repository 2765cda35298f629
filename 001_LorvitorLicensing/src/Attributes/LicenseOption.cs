namespace Lorvitor.Licensing.Attributes
{

	//================================================================================
	// Enumerations
	//================================================================================

	/// <summary>
	/// Options that can be put in licenses.
	/// </summary>
	public enum LicenseOption : int
	{
		/// <summary>
		/// Values are explicit and spaced apart, so each number must stay fixed once licenses using
		/// it exist.
		/// </summary>
		All = 1,
		Demo = 2,
		FileFormatEdf = 18,
		FileFormatsAll = 20,
		ResearchVariant = 42,

	}
}
