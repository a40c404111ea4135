using Newtonsoft.Json;   // for the attributes

namespace App.Sharing
{
    /// <summary>
    /// Serialized as "url" and "private"; a missing "private" leaves IsPrivate false.
    /// </summary>
    internal class LinkInfo
    {
        private string nZx9OdOO1Y;
        private bool N6c9LZAHDv;

        [JsonProperty("url")]
        public string Url
        {
            get { return nZx9OdOO1Y; }
            set { nZx9OdOO1Y = value; }
        }

        [JsonProperty("private")]
        public bool IsPrivate
        {
            get { return N6c9LZAHDv; }
            set { N6c9LZAHDv = value; }
        }
    }
}
