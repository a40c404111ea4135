/*
 * Turns a feature on through Enable, which returns a bool result.
 */
namespace App.Features
{
    internal interface IFeatureToggle
    {
        bool Enable();
    }
}
