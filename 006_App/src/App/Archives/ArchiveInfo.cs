/*
 * Holds two strings that Newtonsoft.Json maps to the keys "archive" and "sha256".
 */
using Newtonsoft.Json;

namespace App.Archives;

class ArchiveInfo
{
  private string archive;
  private string sha256;
  [JsonProperty("archive")]
  public string Archive
  {
    get => this.archive;
    set => this.archive = value;
  }
  /// <summary>
  /// Neither property validates its value, and a key missing from the JSON leaves its string null.
  /// </summary>
  [JsonProperty("sha256")]
  public string Sha256
  {
    get => this.sha256;
    set => this.sha256 = value;
  }
}
