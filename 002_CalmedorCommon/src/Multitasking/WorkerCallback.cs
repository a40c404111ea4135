using System.Threading;

namespace Calmedor.Common.Multitasking
{
	/// <summary>
	/// One pass of an AsyncWorker's loop; returning false ends the loop.
	/// </summary>
	public delegate bool WorkerCallback(CancellationToken cancelToken);
}
