/*
 * Runs Shell navigations one at a time by chaining each call's completion task onto a shared tail
 * under Gate. A waiter whose ticket is no longer the newest once its predecessor finishes is
 * dropped, and a body that runs past TimeoutMs releases the queue anyway. Before each body runs,
 * ReportStuck reads a non-public ShellSection field by reflection and logs any section still
 * marked as mid-navigation.
 */
using NorroRia.Diagnostics;

namespace NorroRia.Ui;

/// <summary>
/// Shell の移りを一列に並べて一つずつ通す。待つ間にもっと新しい移りが来れば古いほうは飛ばし、
/// 終わらない移りは <see cref="TimeoutMs"/> で見切って次の移りを通す。
/// </summary>
public static class ShellNav
{
	private static readonly object Gate = new();
	private static Task _tail = Task.CompletedTask;

	// 並んだ移りの番号。前の移りを待ち終えた時点で番号が進んでいれば、
	// もっと新しい移りが来ているので待っていた移りは要らない。
	private static int _ticket;

	/// <summary>一つの移りを待つ最長の長さ。過ぎれば次の移りを通す。</summary>
	private const int TimeoutMs = 20000;

	/// <summary>区画が「移りの途中」かを見るための印（見つからなければ見ない）。</summary>
	private static readonly System.Reflection.FieldInfo? PendingField =
		typeof(ShellSection).GetField("_handlerBasedNavigationCompletionSource",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

	/// <summary>際に行う呼びだし口：<c>Shell.Current.GoToAsync</c> の別名に過ぎない。</summary>
	public static Task GoCoreAsync(string location)
	{
		var shell = Shell.Current;
		// With no current Shell this returns a faulted task, so RunAsync reports false.
		return shell is null
			? Task.FromException(new InvalidOperationException("Shell.Current is null."))
			: shell.GoToAsync(location);
	}

	/// <summary>いま並んでいる（待っているものも含む）移りの数。</summary>
	public static int Busy { get; private set; }

	/// <summary>列を通して <paramref name="location"/> へ移る。</summary>
	public static Task<bool> GoAsync(string location, string from) => RunAsync($"{from} → {location}", () => GoCoreAsync(location));

	/// <summary>
	/// 先の移りが終わるまで待ってから body を動かす。待つ間にもっと新しい移りが
	/// 来ていれば body は動かさない。
	/// </summary>
	public static async Task<bool> RunAsync(string what, Func<Task> body)
	{
		// Continuations run asynchronously, so SetResult in the finally block does not start the
		// next navigation inline on this thread.
		var my = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		Task prev;
		int ticket;
		lock (Gate)
		{
			// Taking the ticket and swapping the tail under one lock keeps ticket order equal to
			// chain order.
			ticket = ++_ticket;
			prev = _tail;
			_tail = my.Task;
			Busy++;
		}
		try
		{
			// The skip check happens only after a real wait. If A is running and B and C queue
			// behind it, B sees ticket 2 against 3 and is dropped, while C then runs.
			if (!prev.IsCompleted)
			{
				await prev;
				if (ticket != Volatile.Read(ref _ticket))
				{
					Console.WriteLine($"[Nav] 飛ばした（待つ間にもっと新しい移りが来た）：{what}");
					return false;
				}
			}
			ReportStuck(what);
			var task = body();
			// 終わらないことはある：そのときは次の移りを通し、残った移りの例外だけ記す。
			if (task != await Task.WhenAny(task, Task.Delay(TimeoutMs)))
			{
				Console.WriteLine($"[Nav] {TimeoutMs / 1000} 秒で終わらない。次の移りを通す：{what}");
				_ = task.ContinueWith(x => { var e = x.Exception; if (e is not null) AppLog.Caught(e.GetBaseException(), "ShellNav 終わらなかった移り"); }, TaskScheduler.Default);
				return false;
			}
			await task;
			return true;
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[Nav] 移れない：{what}：{ex.GetType().Name}: {ex.Message}");
			AppLog.Caught(ex, $"ShellNav {what}");
			return false;
		}
		finally
		{
			lock (Gate)
			{
				Busy--;
			}
			// This runs on every path, including skip and timeout, and releases the next waiter.
			my.SetResult();
		}
	}

	/// <summary>「移りの途中」の印が立ったままの区画を記す。</summary>
	private static void ReportStuck(string what)
	{
		if (PendingField is null || Shell.Current is not { } shell) return;
		try
		{
			var current = shell.CurrentItem?.CurrentItem;
			foreach (var item in shell.Items)
			{
				foreach (var section in item.Items)
				{
					// Values that are not a TaskCompletionSource<object> are ignored.
					if (PendingField.GetValue(section) is TaskCompletionSource<object> pending && !pending.Task.IsCompleted)
					{
						var route = section.Items.FirstOrDefault()?.Route ?? section.Route;
						Console.WriteLine($"[Nav] 区画 {route} が「移りの途中」のまま（{(section == current ? "今の区画" : "今の区画でない")}）：次の移り {what}");
					}
				}
			}
		}
		catch (Exception ex)
		{
			AppLog.Caught(ex, "ShellNav 途中の印を見る");
		}
	}
}
