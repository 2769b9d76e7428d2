namespace Quabelix.Util
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Adapts plain and Task-returning work to the queue's single form, a
	/// Func&lt;Task&lt;TResult&gt;&gt; plus a token; every overload below ends in that call.
	/// </summary>
	public static class ISerializedActionQueueExtensions
	{
		public static async Task<TResult> InvokeActionAsync<TResult> (this ISerializedActionQueue actionQueue, Func<TResult> action, CancellationToken cancellationToken)
		{
			return await actionQueue.InvokeActionAsync (() =>
			{
				// Runs synchronously inside the queued delegate, so the work still waits its turn
				// and an exception surfaces through the returned task.
				var result = action ();
				return Task.FromResult (result);
			}, cancellationToken).ConfigureAwait (false);
		}

		public static async Task InvokeActionAsync (this ISerializedActionQueue actionQueue, Action action, CancellationToken cancellationToken)
		{
			await InvokeActionAsync (actionQueue, () =>
			{
				action ();
				// The dummy result lets void work reuse the result-returning overload; callers
				// never see it.
				return true;
			}, cancellationToken).ConfigureAwait (false);
		}

		public static async Task InvokeActionAsync (this ISerializedActionQueue actionQueue, Func<Task> action, CancellationToken cancellationToken)
		{
			await actionQueue.InvokeActionAsync (async () =>
			{
				await action ().ConfigureAwait (false);
				return true;
			}, cancellationToken).ConfigureAwait (false);
		}

		public static Task InvokeActionAsync (this ISerializedActionQueue actionQueue, Action action)
		{
			return InvokeActionAsync (actionQueue, action, CancellationToken.None);
		}

		public static Task<TResult> InvokeActionAsync<TResult> (this ISerializedActionQueue actionQueue, Func<TResult> action)
		{
			return InvokeActionAsync (actionQueue, action, CancellationToken.None);
		}

		public static Task InvokeActionAsync (this ISerializedActionQueue actionQueue, Func<Task> action)
		{
			return InvokeActionAsync (actionQueue, action, CancellationToken.None);
		}

		public static Task<TResult> InvokeActionAsync<TResult> (this ISerializedActionQueue actionQueue, Func<Task<TResult>> action)
		{
			// Passing None means this call can never be cancelled.
			return actionQueue.InvokeActionAsync (action, CancellationToken.None);
		}
	}
}
