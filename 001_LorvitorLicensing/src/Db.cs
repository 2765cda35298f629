/*
 * Collects the fixed names that the licensing code shares as string constants, split into Db for
 * snake_case database names and Xml for hyphenated XML names. Nothing here runs or holds state.
 * Because these are const fields, each string is copied into every assembly that reads it, so a
 * changed value takes effect there only after that assembly is rebuilt.
 */
namespace Lorvitor.Licensing
{
	//================================================================================
	// Schema
	//================================================================================

	/// <summary>
	/// Schema of the Lorvitor.Licensing ADO.NET library.
	/// </summary>
	public static class Schema
	{

		//==============================================================================
		// Constants
		//==============================================================================

		/// <summary>
		/// Lorvitor.Licensing group name.
		/// </summary>
		public const string LicensingGroup = "licensing";


		//==============================================================================
		// Nested classes
		//==============================================================================

		/// <summary>
		/// Definition of the database.
		/// </summary>
		public static class Db
		{
			/// <summary>
			/// The member name AllowAll and its string differ: this string carries the suffix
			/// "_assemblies", while Xml.AllowAll is "allow-all", so a search for one spelling will
			/// not find the other.
			/// </summary>
			public const string AllowAll = "allow_all_assemblies";
			public const string Company = "company";
			public const string Content = "content";
			public const string CpuId = "cpu_id";
			public const string CreatedAt = "created_at";
			public const string Excluded = "excluded";
			public const string ExpirationDate = "expiration_date";
			public const string HarddriveSerial = "harddrive_serial";
			public const string Identifier = "identifier";
			public const string MacAddress = "mac_address";
			public const string Name = "name";
			public const string Reference = "reference";
			public const string SignatureContent = "signature_content";
			public const string SignatureIsMaster = "signature_is_master";
			public const string UserName = "user_name";
			public const string Value = "value";
			/// <summary>
			/// VersionFrom and VersionUpTo form a pair, "version_from" and "version_upto". The
			/// second writes "upto" as one word, as does Xml.UpTo.
			/// </summary>
			public const string VersionFrom = "version_from";
			public const string VersionUpTo = "version_upto";
		}

		/// <summary>
		/// Definition of the xml.
		/// </summary>
		public static class Xml
		{
			/// <summary>
			/// Xml names are lowercase words joined by hyphens, such as "hard-drive" and
			/// "serial-label", while the same idea in Db uses underscores, as in
			/// "harddrive_serial". Company, Name, Reference and Value have the same string in both
			/// classes.
			/// </summary>
			public const string Address = "address";
			public const string All = "all";
			public const string AllowAll = "allow-all";
			public const string Assemblies = "assemblies";
			public const string Assembly = "assembly";
			public const string Company = "company";
			public const string Cpu = "cpu";
			public const string Date = "date";
			public const string Expiration = "expiration";
			public const string From = "from";
			public const string Guid = "guid";
			public const string HardDrive = "hard-drive";
			public const string ID = "id";
			public const string Info = "info";
			public const string Key = "key";
			public const string Keys = "keys";
			public const string Mac = "mac";
			public const string Name = "name";
			public const string Owner = "owner";
			public const string Option = "option";
			public const string Options = "options";
			public const string PC = "pc";
			public const string Plugin = "plugin";
			public const string Plugins = "plugins";
			public const string Processors = "processors";
			public const string Properties = "properties";
			public const string Property = "property";
			public const string Reference = "reference";
			public const string Serial = "serial";
			public const string SerialLabel = "serial-label";
			public const string UpTo = "upto";
			public const string UserName = "user-name";
			public const string Value = "value";
			public const string Versions = "versions";
		}
	}
}
