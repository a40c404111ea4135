// Stand-in for the localized-string holders NetworkHelper calls (LocalizationProvider, ResourceStrings and
// its I18N); the first commit does not hold their strings. Each gives a placeholder made from the key and
// decodes nothing.
using System.Threading.Tasks;

namespace Calmedor.Common
{
    internal static class ResourceStrings
    {
        internal const string UNABLETORESOLVEHOSTNAME = nameof(UNABLETORESOLVEHOSTNAME);
        internal const string NOT_IP = nameof(NOT_IP);
    }

    internal sealed class LocalizationProvider
    {
        private static readonly LocalizationProvider Instance = new LocalizationProvider();

        internal static LocalizationProvider GetInstanceAsync() => Instance;

        internal Task<string> I18N(string key) => Task.FromResult(NetworkHelper.I18N(key));
    }

    public abstract partial class NetworkHelper
    {
        internal static string I18N(string key) => "#" + key;
    }
}
