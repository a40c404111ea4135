using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using EnumDisplay;

namespace EnumBinding
{
	/// <summary>
	/// This class is derived from MarkupExtension and thus can be used within XAML code. It provides the values of an enumeration type as
	/// a collection of EnumValueDisplay objects, each carrying the enumeration entry together with its description.
	/// </summary>
	internal class EnumValuesExtension : MarkupExtension
	{
		#region central member
		/// <summary>
		/// Shared by all instances and keyed only by the enumeration value, so the first extension
		/// to create an entry fixes its description key for every later use.
		/// </summary>
		private static readonly ConcurrentDictionary<Enum, EnumValueDisplay> CacheForEnumDescriptions = new ConcurrentDictionary<Enum, EnumValueDisplay>();
		private readonly Type _type;
		private readonly object _descriptionKey;
		#endregion central member

		#region Constructor
		public EnumValuesExtension(Type type)
		{
			// A null type is rejected here so that Enum.GetValues never runs with it.
			if (null == type) throw new ArgumentNullException(nameof(type));

			var descriptionAttribute = type.GetCustomAttribute<DescriptionAttribute>();
			// Stays null when the type has no DescriptionAttribute; descriptions then fall back to
			// display names.
			_descriptionKey = descriptionAttribute?.Name;

			_type = type;
		}
		#endregion constructor

		#region members
		/// <summary>
		/// Provides the values of the enumeration type.
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns>The value according to the <see cref="_type"/>.</returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// The service provider is not needed because the result depends only on the type.
			return ProvideValue();
		}

		public System.Collections.IEnumerable ProvideValue()
		{
			// ToArray makes each call return a fixed snapshot; a type that is not an enumeration
			// throws in Enum.GetValues.
			return Enum.GetValues(_type).Cast<Enum>().Select(GetEnumDescription).ToArray();
		}

		private EnumValueDisplay GetEnumDescription(Enum enumeration)
		{
			// GetOrAdd may call the factory more than once under concurrency, so a discarded
			// instance can still be subscribed to language changes.
			return CacheForEnumDescriptions.GetOrAdd(enumeration, CreateEnumDescription);
		}

		private EnumValueDisplay CreateEnumDescription(Enum enumeration)
		{
			return new EnumValueDisplay(enumeration, _descriptionKey as string);
		}
		#endregion members
	}
}
