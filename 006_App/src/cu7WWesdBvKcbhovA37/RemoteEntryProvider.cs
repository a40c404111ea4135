/*
 * Downloads text from a source and passes it, with an argument and a CngKey, to a parsing call
 * that returns the list of entries. FetchEntries blocks on the asynchronous download by reading
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace cu7WWesdBvKcbhovA37
{
	internal class RemoteEntryProvider : XYFv5f18ywTyEgp4Vsa.nt082f1kxAS3Sqpxgs1
	{
		private readonly string source;
		private readonly string argument;
		private readonly CngKey verificationKey;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RemoteEntryProvider(string source, string argument, CngKey verificationKey)
		{
			// Only source is checked for null; argument and verificationKey are passed on as
			// given.
			this.source = source ?? throw new ArgumentNullException(Resources.ResourceLookup.SFXNwNpRqI(13492));
			this.argument = argument;
			this.verificationKey = verificationKey;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<wrIB0BsplGLcVjtumLC.cRBafvshHq7a5WwK55I> FetchEntries()
		{
			string content;
			try
			{
				content = T1tlaQ1qciQenAYMN0M.ppHZEXszY4j4C8FjOMb.UioeiTGU6o(source).Result;
			}
			catch (Exception ex)
			{
				// A download failure, including the AggregateException raised by Result, is
				// wrapped with the original kept as inner exception; parsing errors are not
				// wrapped.
				throw new Exception(Resources.ResourceLookup.SFXNwNpRqI(38084), ex);
			}
			return T1tlaQ1qciQenAYMN0M.ppHZEXszY4j4C8FjOMb.li3eCdCcGD(content, argument, verificationKey);
		}
	}
}
