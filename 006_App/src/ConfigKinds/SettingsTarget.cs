/*
 * Signed-byte enum of settings targets, with -1 as None and Settings set to 4.
 */
namespace ConfigKinds
{
    internal enum SettingsTarget : sbyte
    {
        None = -1,
        Settings = 4,
    }
}
