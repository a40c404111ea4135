/*
 * Read-only progress value with full and short text forms for display.
 */
using System;

namespace App.Progress
{
    public interface IProgressIndicator
    {
        double ProgressValue { get; }
        string ProgressText { get; }
        string ShortProgressText { get; }
    }
}
