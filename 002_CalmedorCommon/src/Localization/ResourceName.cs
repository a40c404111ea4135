/*
 * Wraps a resource key name; converting it to a string looks up the localized text for that key.
 */
namespace Calmedor.Common.Localization
{
  public class ResourceName
  {
    private readonly string name;

    public ResourceName(string name)
    {
      this.name = name;
    }

    public string Name => this.name;

    public override string ToString() => XamlLocalization.Dynamic[this];
  }
}
