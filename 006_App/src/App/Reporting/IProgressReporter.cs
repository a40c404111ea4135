/*
 * Receives progress updates as an integer value plus descriptive text.
 */
namespace App.Reporting
{
    internal interface IProgressReporter
    {
        void ProgressChanged(int value, string text);
    }
}
