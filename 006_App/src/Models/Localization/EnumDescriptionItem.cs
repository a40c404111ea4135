/*
 * Wraps an enum value with display text. When a key prefix is given, the text is looked up in
 * XamlLocalization.Dynamic under a key made of the prefix, a resource separator and the value. A
 * null lookup falls back to V2p6754SJbAr35lNedV.HUQC0u4fOUfjtMeWrA4.rbpSmPDIRk.
 */
using System;
using fmVvuFvCipYuDUTcVyn;
using Calmedor.Common.Localization;

namespace Models.Localization;

internal class EnumDescriptionItem : IDescribable
{
	private readonly object keyPrefix;

	private readonly Enum enumValue;

	public string Description
	{
		get
		{
			if (keyPrefix != null)
			{
				string text = XamlLocalization.Dynamic[(string)keyPrefix + ResourceLoader.Resources.GetString(4666) + Value];
				if (text != null)
				{
					return text;
				}
			}
			return V2p6754SJbAr35lNedV.HUQC0u4fOUfjtMeWrA4.rbpSmPDIRk(Value);
		}
	}

	public Enum Value => enumValue;

	public EnumDescriptionItem(Enum value, string keyPrefix)
	{
		this.keyPrefix = keyPrefix;
		enumValue = value;
		if (keyPrefix != null)
		{
			// The handler is attached only for prefixed items, because only they read localized
			// text.
			Vb1fTKFw80Q2i3IkaL.N9GO1FVwCqZaKrQQbG.KbPXOD9X4().rjwrib1lf2().GRhhcqk1BI(OnLanguageChanged);
		}
	}

	private void OnLanguageChanged(object sender, EventArgs e)
	{
		RaisePropertyChanged(ResourceLoader.Resources.GetString(4640));
	}

	public override string ToString()
	{
		object obj = Description;
		if (obj == null)
		{
			// If Description is null, the enum value's own text is used.
			obj = Value;
		}
		return obj.ToString();
	}
}
