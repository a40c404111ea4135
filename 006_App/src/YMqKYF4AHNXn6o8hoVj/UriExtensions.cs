using System;

namespace YMqKYF4AHNXn6o8hoVj
{
  internal static class UriExtensions
  {
    public static Uri ToUri(this object url, object value)
    {
      // Appends with "&" when a query already exists, otherwise "?"; value is not escaped. Throws
      // InvalidCastException if url is not a Uri.
      return url != null ? (!string.IsNullOrEmpty(((Uri) url).Query) ? new Uri(((url == null ? (string) null : url.ToString()) + "&cu=" + value)) : new Uri(((url == null ? (string) null : url.ToString()) + "?cu=" + value))) : throw new ArgumentNullException("url");
    }
  }
}
