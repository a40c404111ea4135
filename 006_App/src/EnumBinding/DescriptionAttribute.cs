using System;

namespace EnumBinding
{
	/// <summary>
	/// Attribute to describe an <see cref="System.Enum"/> type. Its name is the prefix of the localization keys
	/// for the descriptions of the enumeration entries.
	/// </summary>
	/// <seealso cref="System.Attribute" />
	[AttributeUsage(AttributeTargets.Enum)]
	public sealed class DescriptionAttribute : Attribute
	{
		#region central member
		private readonly string name;
		#endregion central member

		#region Constructor
		/// <summary>
		/// The name is stored as given; null or empty is not checked.
		/// </summary>
		public DescriptionAttribute(string name)
		{
			this.name = name;
		}
		#endregion constructor

		#region members
		public string Name
		{
			get { return this.name; }
		}
		#endregion members
	}
}
