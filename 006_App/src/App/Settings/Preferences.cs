/*
 * Stores a label string and a tag string behind get/set method pairs, with no checks.
 */
namespace App.Settings;

class Preferences
{
  private string label;
  private string tag;
  public string GetLabel() => this.label;
  public void SetLabel(string b) => this.label = b;
  public string GetTag() => this.tag;
  public void SetTag(string b) => this.tag = b;
}
