/*
 * Maps a resource name to a URI built from two resource strings placed around the name. A fixed
 * fallback URI is returned when the name is null or when the candidate cannot be opened.
 */
using System;
using System.Windows;

namespace pqi1A5XCouE9o8V2rd;

internal abstract class ResourceUriResolver
{
	private static readonly Uri fallbackUri = new Uri(ResourceLoader.Resources.GetString(5974));

	public static Uri ResolveResourceUri(object resourceName)
	{
		if (resourceName == null)
		{
			return fallbackUri;
		}
		return SelectAvailableUri(new Uri(ResourceLoader.Resources.GetString(5844) + resourceName + ResourceLoader.Resources.GetString(5962)), fallbackUri);
	}

	private static Uri SelectAvailableUri(Uri candidate, Uri fallback)
	{
		if (IsStreamAvailable(candidate))
		{
			return candidate;
		}
		return fallback;
	}

	private static bool IsStreamAvailable(Uri uri)
	{
		try
		{
			// The stream itself is discarded. Only whether GetResourceStream throws decides the
			// result, and any exception counts as unavailable.
			Application.GetResourceStream(uri);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
