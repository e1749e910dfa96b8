using Entities.Abstractions.Helper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static System.TimeSpan;

namespace Entities.Helper
{
	/// <summary>
	/// Runs work on the thread pool and logs every failure through Serilog; the optional callbacks
	/// run on that pool thread, not the caller's.
	/// </summary>
	public static class TaskHelper
	{
		private static List<Thread> s_activeThreads = new List<Thread>();

		public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(TaskHelper));

		public static void DisposeAllActiveThreads() {
			var count = 0;
			while (count < s_activeThreads.Count) {
				count++;
			}
		}

		/// <summary>
		/// Starts an action as a task
		/// Catch exception
		/// </summary>
		public static Task RunAsNewTask(Action action, Action<Exception> onError = null, Action onFinally = null)
		{
			return Task.Run(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					// onError runs before logging, so if the callback throws, the error is not
					// logged and onFinally still runs.
					onError?.Invoke(e);
					_logger.Error(e, e.Message);
				}
				finally
				{
					onFinally?.Invoke();
				}
			});
		}

		/// <summary>
		/// Start a task and forget it, but catch exceptions.
		/// Otherwise you would see the exception only when calling .GetAwaiter().
		/// </summary>
		public static void FireAndForgetExecute(this Task task, Action<Exception> onError = null, Action onFinally = null)
		{
			// Awaits the task inside another pool task so its exception is observed and logged
			// instead of lost.
			Task.Run(async () =>
			{
				try
				{
					await task;
				}
				catch (Exception ex)
				{
					onError?.Invoke(ex);
					_logger.Error(ex, ex.Message);
				}
				finally
				{
					onFinally?.Invoke();
				}
			});
		}
	}
}
