namespace Marshal.Model
{
	/// <summary>
	/// The data type of a leaf. The names are written to model files.
	/// </summary>
	public enum LeafDataType
	{
		String,
		Text,
		Int,
		Float,
		Decimal,
		DateTime,
		Bool,
		Blob,
		UniqueIdentifier
	}

	/// <summary>
	/// How a leaf is written to the export: as a child element, as an attribute, or as the inner
	/// text of its parent element.
	/// </summary>
	public enum LeafXmlType
	{
		Element,
		Attribute,
		ParentInnerText
	}

	/// <summary>
	/// The colour of a node in the structure tree.
	/// </summary>
	public enum eNodeStatus
	{
		Green,
		Blue,
		Yellow,
		Red
	}

	/// <summary>
	/// Where an import statement takes a bound value from.
	/// </summary>
	public enum eSource
	{
		Parent,
		This,
		ParentVariable,
		ThisVariable,
		GlobalVariable,
		XPath
	}

	/// <summary>
	/// How an element is created: from a source column (Auto) or by hand (Manual).
	/// </summary>
	public enum eCreation
	{
		Auto,
		Manual
	}

	/// <summary>
	/// Static reads the rows while writing; Flush spools them to disk first.
	/// </summary>
	public enum EExecutionMode
	{
		Static,
		Flush
	}

	public enum EMinOccurrences
	{
		Zero,
		One
	}

	public enum EMaxOccurrences
	{
		One,
		Unbounded
	}

	public enum EHarvestErrorHandling
	{
		Error,
		Continue
	}

	/// <summary>
	/// The operators of a condition node, in the order Condition shows them.
	/// </summary>
	public enum ConditionOperator
	{
		Equals,
		NotEqualTo,
		GreaterThan,
		GreaterThanOrEqualTo,
		LessThan,
		LessThanOrEqualTo,
		NotGreaterThan,
		NotLessThan,
		BeginsWith,
		Contains,
		EndsWith,
		IsNull,
		IsNullOrEmpty,
		IsNullOrWhiteSpace,
		IsNotNull,
		IsNotNullOrEmpty,
		IsNotNullOrWhiteSpace,
		MatchRegexCaseSensitive,
		MatchRegexCaseInsensitive,
		NotMatchRegexCaseSensitive,
		NotMatchRegexCaseInsensitive
	}

	/// <summary>
	/// Whether NamingBase.SafeName cleans a file name (keeping its extension) or a folder name.
	/// </summary>
	public enum NamingMode
	{
		File,
		Directory
	}
}
