/*
 * Declares an internal contract exposing a single System.Version value.
 */
namespace Versioning
{
    internal interface IVersionInfo
    {
        System.Version Version { get; }
    }
}
