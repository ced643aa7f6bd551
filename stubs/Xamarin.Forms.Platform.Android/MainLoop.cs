// Stand-in for Android's main looper: the main thread runs what is posted to it, one step at a time.
// The console display runs its commands through it; Headless.Run runs tests on it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// The main thread's loop: runs what is posted to it, one at a time, on the thread that runs it;
	/// commands from the input come through it too, so they wait for the steps before them.
	/// Once closed, what is posted is dropped (the activity is gone).
	/// </summary>
	sealed class MainLoop : SynchronizationContext
	{
		readonly BlockingCollection<(Action action, bool isCommand, string command)> _queue =
			new BlockingCollection<(Action, bool, string)>();
		readonly int _threadId = Thread.CurrentThread.ManagedThreadId;
		readonly Action<Exception> _onError;

		public MainLoop(Action<Exception> onError)
		{
			_onError = onError;
		}

		public int ThreadId => _threadId;

		public bool IsClosed { get; private set; }

		public void Close() => IsClosed = true;

		public override void Post(SendOrPostCallback d, object state)
		{
			if (!IsClosed)
				_queue.Add((() => d(state), false, null));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread.ManagedThreadId == _threadId)
			{
				d(state);
				return;
			}
			if (IsClosed)
				return;
			using (var done = new ManualResetEventSlim())
			{
				_queue.Add((() =>
				{
					try
					{
						d(state);
					}
					finally
					{
						done.Set();
					}
				}, false, null));
				done.Wait();
			}
		}

		public override SynchronizationContext CreateCopy() => this;

		public void PostCommand(string command) => _queue.Add((null, true, command));

		/// <summary>Runs one posted step (an error in it goes to onError, the loop goes on), or hands out one command.</summary>
		public bool RunOne(TimeSpan timeout, out bool isCommand, out string command)
		{
			isCommand = false;
			command = null;
			if (!_queue.TryTake(out var item, timeout))
				return false;
			if (item.isCommand)
			{
				isCommand = true;
				command = item.command;
				return true;
			}
			try
			{
				item.action();
			}
			catch (Exception e)
			{
				_onError(e);
			}
			return true;
		}
	}
}
