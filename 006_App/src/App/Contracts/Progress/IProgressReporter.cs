/*
 * Receives progress updates as an integer value paired with a message.
 */
namespace App.Contracts.Progress
{
    internal interface IProgressReporter
    {
        void ProgressChanged(int progress, string message);
    }
}
