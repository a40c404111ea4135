/*
 * Runs a caller-supplied callback repeatedly on a long-running task until the callback returns
 * false or Dispose cancels the token. Start works only once, since a second call throws and
 * IsStarted is never reset.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Calmedor.Common.Multitasking
{
	public sealed class AsyncWorker : IDisposable
	{
		private CancellationTokenSource _cancelDoWorkerSource;

		private WorkerCallback _doWork;

		public bool IsStarted { get; private set; }

		public object Tag { get; set; }

		public AsyncWorker(WorkerCallback doWork)
		{
			_doWork = doWork;
		}

		public void Start()
		{
			if (IsStarted)
			{
				throw new InvalidOperationException("The worker is already started!");
			}
			_cancelDoWorkerSource = new CancellationTokenSource();
			IsStarted = true;
			CancellationToken token = _cancelDoWorkerSource.Token;
			Task.Factory.StartNew(delegate
			{
				DoWork(token);
			}, TaskCreationOptions.LongRunning);
		}

		private void DoWork(CancellationToken cancelToken)
		{
			// Cancellation is checked before each call, and the token is passed in so the callback
			// can stop mid-work. A false return ends the loop.
			while (!cancelToken.IsCancellationRequested && _doWork(cancelToken))
			{
				if (cancelToken.IsCancellationRequested)
				{
					Thread.Sleep(1000);
				}
			}
		}

		public void Dispose()
		{
			try
			{
				// The null-conditional covers Dispose before Start. A failure while cancelling is
				// only written to debug output.
				_cancelDoWorkerSource?.Cancel();
			}
			catch (Exception ex)
			{
				Debug.WriteLine("Failed to cancel do worker: " + ex.Message);
			}
		}
	}
}
