/*
 * Holds five text settings that Newtonsoft.Json writes and reads under the keys "1" to "5" instead
 * of the property names; each property only stores into or returns its private field.
 */
namespace Configuration
{
	internal class ConnectionSettings
	{
		[Newtonsoft.Json.JsonProperty("1")]
		public string FirstValue
		{
			get
			{
				return this.firstValue;
			}
			set
			{
				this.firstValue = value;
			}
		}

		[Newtonsoft.Json.JsonProperty("2")]
		public string SecondValue
		{
			get
			{
				return this.secondValue;
			}
			set
			{
				this.secondValue = value;
			}
		}

		[Newtonsoft.Json.JsonProperty("3")]
		public string ThirdValue
		{
			get
			{
				return this.thirdValue;
			}
			set
			{
				this.thirdValue = value;
			}
		}

		[Newtonsoft.Json.JsonProperty("4")]
		public string FourthValue
		{
			get
			{
				return this.fourthValue;
			}
			set
			{
				this.fourthValue = value;
			}
		}

		[Newtonsoft.Json.JsonProperty("5")]
		public string FifthValue
		{
			get
			{
				return this.fifthValue;
			}
			set
			{
				this.fifthValue = value;
			}
		}

		/// <summary>
		/// Leaves all five values null until set; a public parameterless constructor lets Json.NET
		/// create the object before filling it.
		/// </summary>
		public ConnectionSettings()
		{
		}

		private string firstValue;

		private string secondValue;

		private string thirdValue;

		private string fourthValue;

		private string fifthValue;
	}
}
