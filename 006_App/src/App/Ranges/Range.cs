/*
 * Pairs two integers that Newtonsoft.Json reads and writes under the keys "min" and "max".
 */
using System;
using Newtonsoft.Json;

namespace App.Ranges;

class Range
{
  private int min;
  private int max;
  [JsonProperty("min")]
  public int Min
  {
    get => this.min;
    set => this.min = value;
  }
  /// <summary>
  /// Nothing keeps Min at or below Max.
  /// </summary>
  [JsonProperty("max")]
  public int Max
  {
    get => this.max;
    set => this.max = value;
  }
}
