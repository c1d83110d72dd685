// Stand-in for macOS Foundation (Xamarin.Mac): NSObject with InvokeOnMainThread, the binding
// attributes (Register, Export, Outlet, Action), NSNotification, NSCoder, NSProcessInfo, NSBundle and
// managed wrappers for NSArray/NSDictionary/NSString/NSNumber. Also the main-thread loop that
// AppKit.NSApplication.Main runs: it executes InvokeOnMainThread work and the lines read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		IntPtr handle;

		public NSObject()
		{
		}

		public NSObject(IntPtr handle)
		{
			if (handle != IntPtr.Zero)
			{
				this.handle = handle;
				Runtime.Register(this);
			}
		}

		/// <summary>A made-up handle, given on first use, that Runtime.GetNSObject maps back to this object.</summary>
		public IntPtr Handle
		{
			get
			{
				lock (this)
				{
					if (handle == IntPtr.Zero)
					{
						handle = Runtime.NewHandle();
						Runtime.Register(this);
					}
					return handle;
				}
			}
		}

		/// <summary>Runs the action on the main-thread loop and waits for it; exceptions reach the caller.</summary>
		public void InvokeOnMainThread(Action action)
		{
			MainThread.Invoke(action);
		}

		/// <summary>Key-value coding; only NSDictionary answers here.</summary>
		public virtual NSObject ValueForKey(NSString key)
		{
			throw new NotSupportedException($"{GetType().Name} is not key-value coding compliant for the key '{key}'.");
		}

		public virtual void AwakeFromNib()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (handle != IntPtr.Zero)
				Runtime.Unregister(handle);
		}
	}

	public class NSNotification : NSObject
	{
		internal NSNotification()
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	[Flags]
	public enum NSActivityOptions : ulong
	{
		SuddenTerminationDisabled = 1UL << 14,
		IdleSystemSleepDisabled = 1UL << 20,
	}

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

		public NSObject BeginActivity(NSActivityOptions options, string reason)
		{
			return new NSObject();
		}

		public void EndActivity(NSObject activity)
		{
		}
	}

	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();

		/// <summary>The folder "Resources" beside the program.</summary>
		public string ResourcePath => Path.Combine(AppContext.BaseDirectory, "Resources");
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString(string str)
		{
			value = str ?? throw new ArgumentNullException(nameof(str));
		}

		public bool Contains(NSString str) => value.Contains(str.value, StringComparison.Ordinal);

		public static explicit operator string(NSString str) => str?.value;

		public override string ToString() => value;
	}

	public class NSNumber : NSObject
	{
		readonly long value;

		public NSNumber(int value)
		{
			this.value = value;
		}

		public NSNumber(long value)
		{
			this.value = value;
		}

		public int Int32Value => (int)value;

		public override string ToString() => value.ToString();
	}

	public class NSArray : NSObject
	{
		readonly NSObject[] items;

		NSArray(NSObject[] items)
		{
			this.items = items;
		}

		public static NSArray FromNSObjects(params NSObject[] items) => new NSArray((NSObject[])items.Clone());

		public nuint Count => (nuint)items.Length;

		/// <summary>The handle of the item (give it to Runtime.GetNSObject).</summary>
		public IntPtr ValueAt(nuint index) => items[(int)index] is NSObject o ? o.Handle : IntPtr.Zero;
	}

	/// <summary>Only for ValueForKey (a CGWindowListCopyWindowInfo entry is a dictionary).</summary>
	public class NSDictionary : NSObject
	{
		readonly Dictionary<string, NSObject> entries = new Dictionary<string, NSObject>();

		public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
		{
			var dictionary = new NSDictionary();
			for (var i = 0; i < keys.Length; i++)
				dictionary.entries[keys[i].ToString()] = objects[i];
			return dictionary;
		}

		public override NSObject ValueForKey(NSString key) =>
			entries.TryGetValue(key.ToString(), out var value) ? value : null;
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute()
		{
		}

		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute()
		{
		}

		public ExportAttribute(string selector)
		{
			Selector = selector;
		}

		public string Selector { get; set; }
	}

	/// <summary>Named ActionAttribute so that [Action("x:")] beats System.Action.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute()
		{
		}

		public ActionAttribute(string selector) : base(selector)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class OutletAttribute : Attribute
	{
		public OutletAttribute()
		{
		}

		public OutletAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	/// <summary>
	/// The main-thread loop. Standard input is read line by line on a background thread; the loop runs
	/// queued InvokeOnMainThread work and hands each line to the command handler, except that a modal
	/// panel waiting for input (ReadModalLine) takes the next line instead.
	/// </summary>
	internal static class MainThread
	{
		static readonly object gate = new object();
		static readonly Queue<Action> work = new Queue<Action>();
		static readonly Queue<string> lines = new Queue<string>();
		static Thread mainThread;
		static Thread reader;
		static bool endOfInput;
		static int modalWaiters;

		public static bool IsCurrent => Thread.CurrentThread == mainThread;

		public static void Invoke(Action action)
		{
			if (action is null)
				throw new ArgumentNullException(nameof(action));

			if (mainThread is null || IsCurrent)
			{
				action();
				return;
			}

			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				lock (gate)
				{
					work.Enqueue(() =>
					{
						try { action(); }
						catch (Exception e) { error = e; }
						finally { done.Set(); }
					});
					Monitor.PulseAll(gate);
				}
				done.Wait();
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>Makes the calling thread the main thread and starts reading standard input.</summary>
		public static void Start()
		{
			mainThread = Thread.CurrentThread;
			StartReader();
		}

		/// <summary>Runs the loop for ever; each input line goes to <paramref name="command"/>.</summary>
		public static void Run(Action<string> command)
		{
			while (true)
			{
				Action next = null;
				string line = null;
				lock (gate)
				{
					while (work.Count == 0 && (lines.Count == 0 || modalWaiters > 0))
						Monitor.Wait(gate);
					if (work.Count > 0)
						next = work.Dequeue();
					else
						line = lines.Dequeue();
				}

				if (next != null)
				{
					next();
					continue;
				}

				try
				{
					command(line);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine($"[AppKit] '{line}' failed: {e}");
				}
			}
		}

		/// <summary>The next input line for a modal panel, or null at end of input. On the main thread
		/// it keeps running InvokeOnMainThread work while it waits, as a modal run loop does.</summary>
		public static string ReadModalLine()
		{
			StartReader();
			lock (gate)
			{
				modalWaiters++;
				try
				{
					while (true)
					{
						if (lines.Count > 0)
							return lines.Dequeue();
						if (endOfInput)
							return null;
						if (IsCurrent && work.Count > 0)
						{
							var next = work.Dequeue();
							Monitor.Exit(gate);
							try { next(); }
							finally { Monitor.Enter(gate); }
							continue;
						}
						Monitor.Wait(gate);
					}
				}
				finally
				{
					modalWaiters--;
					Monitor.PulseAll(gate);
				}
			}
		}

		static void StartReader()
		{
			lock (gate)
			{
				if (reader != null)
					return;
				reader = new Thread(ReadInput) { IsBackground = true, Name = "stdin commands" };
				reader.Start();
			}
		}

		static void ReadInput()
		{
			while (true)
			{
				string line;
				try { line = Console.In.ReadLine(); }
				catch (Exception) { line = null; }

				lock (gate)
				{
					if (line is null)
						endOfInput = true;
					else
						lines.Enqueue(line);
					Monitor.PulseAll(gate);
				}
				// End of input changes nothing: the loop keeps running without a terminal.
				if (line is null)
					return;
			}
		}
	}
}
