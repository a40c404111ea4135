/*
 * Pairs integer Min and Max under the JSON keys "min" and "max"; nothing here checks that Min ≤
 * Max.
 */
using Newtonsoft.Json;

namespace Ranges
{
	internal class IntRange
	{
		private int min;
		private int max;
		
		[JsonProperty("min")]
		public int Min
		{
			get { return min; }
			set { min = value; }
		}
		
		[JsonProperty("max")]
		public int Max
		{
			get { return max; }
			set { max = value; }
		}
	}
}
