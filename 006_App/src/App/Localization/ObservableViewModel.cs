/*
 * Abstract base that adds only a protected constructor to NpcObject.
 */
using Calmedor.Common.GUI;

namespace App.Localization
{
  internal abstract class ObservableViewModel : NpcObject
  {
    protected ObservableViewModel()
      : base()
    {
    }
  }
}
