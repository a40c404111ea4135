/*
 * Builds three web addresses from one settings value and writes fixed log messages through a
 * shared logging call. Each Uri property joins the same leading text, settings.IFmA82Fh6F and its
 * own trailing text, and builds a new Uri on every read. The settings object must therefore hold
 * its value before any of these properties is read.
 */
using System;
using System.Runtime.CompilerServices;
using Calmedor.Configuration;

namespace Calmedor.Model
{
	internal class WebPages : qPfoVIsDXu1pxjjSvwc.a8WgCksAgA6iGJE2J3Y
	{
		private readonly Settings settings;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public WebPages(Settings settings)
		{
			// Kept for the Uri properties, which read it on each call; a null settings object only
			// fails there, with NullReferenceException.
			this.settings = settings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LogStartupMessage()
		{
			yAf7QGsx790V5DwNTKb.rJsypKs4Facdgi9Z1Tr.wgqVvUZP5x(Resources.ResourceLookup.SFXNwNpRqI(35370));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LogConfirmation()
		{
			yAf7QGsx790V5DwNTKb.rJsypKs4Facdgi9Z1Tr.wgqVvUZP5x(Resources.ResourceLookup.SFXNwNpRqI(35436));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LogWithValue(object value)
		{
			// The cast throws InvalidCastException when value is not a string, while a null value
			// is appended as empty text by string.Concat.
			yAf7QGsx790V5DwNTKb.rJsypKs4Facdgi9Z1Tr.wgqVvUZP5x(string.Concat(Resources.ResourceLookup.SFXNwNpRqI(35504), (string)value));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LogFormatted(object value)
		{
			// Places the value between two looked-up texts; the cast behaves as in LogWithValue.
			yAf7QGsx790V5DwNTKb.rJsypKs4Facdgi9Z1Tr.wgqVvUZP5x(string.Concat(Resources.ResourceLookup.SFXNwNpRqI(35566), (string)value, Resources.ResourceLookup.SFXNwNpRqI(35616)));
		}

		public Uri EmbeddedToSUri
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// new Uri throws UriFormatException when the joined text is not a valid absolute
				// URI.
				return new Uri(string.Concat(Resources.ResourceLookup.SFXNwNpRqI(35642), settings.IFmA82Fh6F, Resources.ResourceLookup.SFXNwNpRqI(35678)));
			}
		}

		public Uri EmbeddedIpCheckUri
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new Uri(string.Concat(Resources.ResourceLookup.SFXNwNpRqI(35642), settings.IFmA82Fh6F, Resources.ResourceLookup.SFXNwNpRqI(35710)));
			}
		}

		public Uri EmbeddedPrivacyPolicyUri
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new Uri(string.Concat(Resources.ResourceLookup.SFXNwNpRqI(35642), settings.IFmA82Fh6F, Resources.ResourceLookup.SFXNwNpRqI(35742)));
			}
		}
	}
}
