namespace Calmedor.Configuration
{
	/// <summary>
	/// The user settings model the built code names: the preferences of App.Branding.AppSettings
	/// (saved under the same JSON keys) and the values only this version keeps.
	/// </summary>
	internal class Settings : App.Branding.AppSettings
	{
	}
}
