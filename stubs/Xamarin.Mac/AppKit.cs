// Stand-in for macOS AppKit (Xamarin.Mac): NSApplication with its delegate and main loop driven by
// standard input, windows and window controllers loaded from a "nib" of stand-in controls, the open
// panel and alert (answered from standard input / printed), and NSScreen.
//
// Standard input, one line at a time:
//   <selector>              e.g. "preferencesDialog:" — the [Action] of the key window's controller
//                           (then the key window, then the application delegate) is invoked
//   set <Outlet> <value>    sets a control of the key window: NSButton 1/0/on/off, NSPopUpButton item
//                           title or index, NSTextField text, NSProgressIndicator number
//   quit                    WillTerminate, then exit (SIGINT and SIGTERM do the same)
// A waiting NSOpenPanel takes the next line as its answer instead. End of input changes nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		static readonly List<PosixSignalRegistration> signals = new List<PosixSignalRegistration>();
		static int terminating;

		NSApplication()
		{
		}

		public static NSApplication SharedApplication { get; } = new NSApplication();

		internal NSApplicationDelegate Delegate { get; private set; }

		public static void Init()
		{
		}

		/// <summary>Creates the [Register("AppDelegate")] delegate, calls DidFinishLaunching and runs the
		/// main loop for ever (the process ends through Terminate, "quit", SIGINT or SIGTERM).</summary>
		public static void Main(string[] args)
		{
			var assembly = Assembly.GetEntryAssembly();
			var type = Nib.FindRegistered("AppDelegate", typeof(NSApplicationDelegate), assembly)
				?? throw new InvalidOperationException($"No class with [Register(\"AppDelegate\")] deriving from NSApplicationDelegate in {assembly?.GetName().Name}.");

			var appDelegate = (NSApplicationDelegate)Activator.CreateInstance(type, nonPublic: true);
			SharedApplication.Delegate = appDelegate;

			foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
			{
				signals.Add(PosixSignalRegistration.Create(signal, context =>
				{
					context.Cancel = true;
					SharedApplication.Terminate(SharedApplication);
				}));
			}

			MainThread.Start();
			appDelegate.DidFinishLaunching(new NSNotification());
			MainThread.Run(Commands.Execute);
		}

		public void ActivateIgnoringOtherApps(bool flag)
		{
		}

		/// <summary>Calls the delegate's WillTerminate on the main thread, then ends the process
		/// (exit code 0, or 1 when WillTerminate threw).</summary>
		public void Terminate(NSObject sender)
		{
			if (Interlocked.Exchange(ref terminating, 1) == 1)
				return;

			var exitCode = 0;
			try
			{
				if (Delegate != null)
					InvokeOnMainThread(() => Delegate.WillTerminate(new NSNotification()));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine($"[AppKit] WillTerminate failed: {e}");
				exitCode = 1;
			}
			Environment.Exit(exitCode);
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification)
		{
		}

		public virtual void WillTerminate(NSNotification notification)
		{
		}
	}

	public class NSWindowController : NSObject
	{
		NSWindow window;

		public NSWindowController(IntPtr handle) : base(handle)
		{
		}

		public NSWindowController(NSCoder coder)
		{
		}

		/// <summary>Loads the "nib": creates the window class registered under that name, fills the
		/// [Outlet] properties of this controller and of the window with new stand-in controls, then
		/// calls AwakeFromNib on the window and on the controller.</summary>
		public NSWindowController(string windowNibName)
		{
			var windowType = Nib.FindRegistered(windowNibName, typeof(NSWindow), GetType().Assembly) ?? typeof(NSWindow);
			var loaded = Nib.Create<NSWindow>(windowType);
			loaded.Title ??= windowNibName;
			Window = loaded;

			Nib.FillOutlets(this);
			Nib.FillOutlets(loaded);

			loaded.AwakeFromNib();
			AwakeFromNib();
		}

		public virtual NSWindow Window
		{
			get => window;
			set
			{
				window = value;
				if (value != null)
					value.Controller = this;
			}
		}
	}

	public class NSWindow : NSObject
	{
		static readonly List<NSWindow> ordered = new List<NSWindow>();

		public NSWindow()
		{
		}

		public NSWindow(IntPtr handle) : base(handle)
		{
		}

		public NSWindow(NSCoder coder)
		{
		}

		internal NSWindowController Controller { get; set; }

		/// <summary>The window most recently ordered front with MakeKeyAndOrderFront and not closed.</summary>
		internal static NSWindow KeyWindow
		{
			get { lock (ordered) return ordered.Count > 0 ? ordered[ordered.Count - 1] : null; }
		}

		public virtual string Title { get; set; }

		public virtual bool IsVisible { get; private set; }

		public virtual void MakeKeyAndOrderFront(NSObject sender)
		{
			lock (ordered)
			{
				ordered.Remove(this);
				ordered.Add(this);
				IsVisible = true;
			}

			var owner = Controller != null ? $", controller {Controller.GetType().Name}" : "";
			Console.WriteLine($"[AppKit] window \"{Title}\" ({GetType().Name}{owner}) is key. Controls:");
			foreach (var (name, control) in Nib.Outlets(this))
				Console.WriteLine($"[AppKit]   {name} {Nib.Describe(control)}");
		}

		public virtual void Close()
		{
			lock (ordered)
			{
				ordered.Remove(this);
				IsVisible = false;
			}
			Console.WriteLine($"[AppKit] window \"{Title}\" closed");
		}
	}

	public enum NSModalResponse : long
	{
		Cancel = 0,
		OK = 1,
	}

	public class NSSavePanel : NSWindow
	{
		protected string[] chosen = new string[0];

		public string[] AllowedFileTypes { get; set; }

		public string Directory { get; set; }

		public string Filename => chosen.Length > 0 ? chosen[0] : null;

		/// <summary>Prints the title and takes the chosen path(s) from the next input line: several
		/// separated by | or tab when AllowsMultipleSelection; an empty line (or end of input) cancels.</summary>
		public virtual nint RunModal()
		{
			var multiple = this is NSOpenPanel open && open.AllowsMultipleSelection;
			var types = AllowedFileTypes is null ? "any" : string.Join(",", AllowedFileTypes);
			Console.WriteLine($"[AppKit] {GetType().Name} \"{Title}\" (directory {Directory}, types {types}): "
				+ (multiple ? "type the paths separated by | or tab" : "type the path") + "; an empty line cancels");

			var line = MainThread.ReadModalLine() ?? "";
			chosen = (multiple ? line.Split('|', '\t') : new[] { line })
				.Select(path => path.Trim())
				.Where(path => path.Length > 0)
				.ToArray();

			if (chosen.Length == 0)
			{
				Console.WriteLine($"[AppKit] {GetType().Name} \"{Title}\": Cancel");
				return (nint)(long)NSModalResponse.Cancel;
			}
			Console.WriteLine($"[AppKit] {GetType().Name} \"{Title}\": OK {string.Join(" | ", chosen)}");
			return (nint)(long)NSModalResponse.OK;
		}
	}

	public class NSOpenPanel : NSSavePanel
	{
		public bool AllowsMultipleSelection { get; set; }

		public bool CanChooseDirectories { get; set; }

		public string[] Filenames => (string[])chosen.Clone();
	}

	public class NSAlert : NSObject
	{
		public string MessageText { get; set; }

		public string InformativeText { get; set; }

		/// <summary>Prints the alert; answers 1000 (the first button).</summary>
		public nint RunModal()
		{
			Console.WriteLine($"[AppKit] alert \"{MessageText}\": {InformativeText}");
			return 1000;
		}
	}

	public enum NSCellStateValue : long
	{
		Mixed = -1,
		Off = 0,
		On = 1,
	}

	public class NSControl : NSObject
	{
		public virtual bool Enabled { get; set; } = true;

		public virtual string StringValue { get; set; } = "";
	}

	public class NSButton : NSControl
	{
		public virtual NSCellStateValue State { get; set; }
	}

	public class NSTextField : NSControl
	{
	}

	public class NSPopUpButton : NSButton
	{
		internal readonly List<string> Items = new List<string>();

		public void AddItem(string title)
		{
			Items.Add(title);
			if (IndexOfSelectedItem < 0)
				IndexOfSelectedItem = 0;
		}

		/// <summary>int rather than Xamarin's nint: PreferencesWindowController uses it as an int key.</summary>
		public int ItemCount => Items.Count;

		public nint IndexOfSelectedItem { get; private set; } = -1;

		public void SelectItem(nint index)
		{
			IndexOfSelectedItem = index >= 0 && index < Items.Count ? index : -1;
		}

		public void SelectItem(string title)
		{
			IndexOfSelectedItem = Items.IndexOf(title);
		}

		public override string StringValue
		{
			get => IndexOfSelectedItem >= 0 ? Items[(int)IndexOfSelectedItem] : "";
			set => SelectItem(value);
		}
	}

	public class NSProgressIndicator : NSObject
	{
		public virtual double DoubleValue { get; set; }
	}

	public class NSScreen : NSObject
	{
		public static NSScreen MainScreen { get; } = new NSScreen();

		public CGRect Frame => new CGRect(0, 0, 1920, 1080);
	}

	/// <summary>What a nib load does: find registered classes, create objects, fill outlets.</summary>
	static class Nib
	{
		const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		public static Type FindRegistered(string name, Type baseType, Assembly first)
		{
			var assemblies = new[] { first, Assembly.GetEntryAssembly() }
				.Concat(AppDomain.CurrentDomain.GetAssemblies())
				.Where(a => a != null)
				.Distinct();
			foreach (var assembly in assemblies)
			{
				Type[] types;
				try { types = assembly.GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

				var found = types.FirstOrDefault(t => !t.IsAbstract && baseType.IsAssignableFrom(t)
					&& t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Through the (IntPtr) constructor, as the runtime does for an object from a nib.</summary>
		public static T Create<T>(Type type) where T : NSObject
		{
			var withHandle = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
			return withHandle != null
				? (T)withHandle.Invoke(new object[] { IntPtr.Zero })
				: (T)Activator.CreateInstance(type, nonPublic: true);
		}

		static IEnumerable<PropertyInfo> OutletProperties(Type type)
		{
			for (var t = type; t != null && t != typeof(NSObject); t = t.BaseType)
				foreach (var property in t.GetProperties(AnyInstance))
					if (property.GetCustomAttribute<OutletAttribute>() != null)
						yield return property;
		}

		public static void FillOutlets(NSObject owner)
		{
			foreach (var property in OutletProperties(owner.GetType()))
			{
				var type = property.PropertyType;
				if (!property.CanWrite || type.IsAbstract || !typeof(NSObject).IsAssignableFrom(type))
					continue;
				property.SetValue(owner, Activator.CreateInstance(type, nonPublic: true));
			}
		}

		/// <summary>The outlets of a window's controller, then of the window.</summary>
		public static IEnumerable<(string name, NSObject value)> Outlets(NSWindow window)
		{
			var owners = new NSObject[] { window.Controller, window }.Where(o => o != null);
			foreach (var owner in owners)
				foreach (var property in OutletProperties(owner.GetType()))
					if (property.CanRead)
						yield return (property.Name, property.GetValue(owner) as NSObject);
		}

		public static string Describe(NSObject control)
		{
			if (control is null)
				return "(none)";

			var text = control.GetType().Name;
			switch (control)
			{
				case NSPopUpButton popUp:
					var items = popUp.Items.Select((title, i) => (i == popUp.IndexOfSelectedItem ? "*" : "") + $"{i} \"{title}\"");
					text += " items: " + (popUp.Items.Count == 0 ? "(none)" : string.Join(", ", items)) + " (* = selected)";
					break;
				case NSButton button:
					text += $" State={button.State}";
					break;
				case NSControl field:
					text += $" StringValue=\"{field.StringValue}\"";
					break;
				case NSProgressIndicator progress:
					text += " DoubleValue=" + progress.DoubleValue.ToString(CultureInfo.InvariantCulture);
					break;
			}
			if (control is NSControl { Enabled: false })
				text += " (disabled)";
			return text;
		}

		/// <summary>The [Action]/[Export] method for a selector ("x:"; "x" also finds "x:").</summary>
		public static MethodInfo FindAction(Type type, string selector)
		{
			for (var t = type; t != null && t != typeof(NSObject); t = t.BaseType)
			{
				foreach (var method in t.GetMethods(AnyInstance))
				{
					var name = method.GetCustomAttribute<ExportAttribute>()?.Selector;
					if (name != null && method.GetParameters().Length <= 1 && (name == selector || name == selector + ":"))
						return method;
				}
			}
			return null;
		}
	}

	/// <summary>The standard-input commands, run on the main thread.</summary>
	static class Commands
	{
		static readonly Regex Set = new Regex(@"^set\s+(\S+)(?:\s(.*))?$");

		public static void Execute(string line)
		{
			line = line.Trim();
			if (line.Length == 0)
				return;

			if (line == "quit")
			{
				NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
				return;
			}

			var set = Set.Match(line);
			if (set.Success)
			{
				SetControl(set.Groups[1].Value, set.Groups[2].Value);
				return;
			}

			SendAction(line);
		}

		static void SendAction(string selector)
		{
			var key = NSWindow.KeyWindow;
			var targets = new NSObject[] { key?.Controller, key, NSApplication.SharedApplication.Delegate }.Where(t => t != null);
			foreach (var target in targets)
			{
				var method = Nib.FindAction(target.GetType(), selector);
				if (method is null)
					continue;

				var arguments = method.GetParameters().Length == 1 ? new object[] { NSApplication.SharedApplication } : new object[0];
				try
				{
					method.Invoke(target, arguments);
				}
				catch (TargetInvocationException e) when (e.InnerException != null)
				{
					Console.Error.WriteLine($"[AppKit] {target.GetType().Name} {selector} threw: {e.InnerException}");
				}
				return;
			}
			Console.WriteLine($"[AppKit] unknown selector '{selector}': no [Action] for it on "
				+ string.Join(", ", targets.Select(t => t.GetType().Name)));
		}

		static void SetControl(string outlet, string value)
		{
			var key = NSWindow.KeyWindow;
			if (key is null)
			{
				Console.WriteLine($"[AppKit] set {outlet}: no key window");
				return;
			}

			var (name, control) = Nib.Outlets(key).FirstOrDefault(o => o.name == outlet);
			if (control is null)
			{
				Console.WriteLine($"[AppKit] set {outlet}: the key window \"{key.Title}\" has no such control; it has "
					+ string.Join(", ", Nib.Outlets(key).Select(o => o.name)));
				return;
			}

			string error = null;
			switch (control)
			{
				case NSPopUpButton popUp:
					if (popUp.Items.Contains(value))
						popUp.SelectItem(value);
					else if (int.TryParse(value, out var index) && index >= 0 && index < popUp.Items.Count)
						popUp.SelectItem(index);
					else
						error = "no item with that title or index";
					break;
				case NSButton button:
					switch (value.Trim().ToLowerInvariant())
					{
						case "1": case "on": case "true": button.State = NSCellStateValue.On; break;
						case "0": case "off": case "false": button.State = NSCellStateValue.Off; break;
						default: error = "a button takes 1/0/on/off"; break;
					}
					break;
				case NSControl field:
					field.StringValue = value;
					break;
				case NSProgressIndicator progress:
					if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
						progress.DoubleValue = number;
					else
						error = "a progress indicator takes a number";
					break;
				default:
					error = "this control cannot be set";
					break;
			}

			Console.WriteLine(error is null
				? $"[AppKit] {name} {Nib.Describe(control)}"
				: $"[AppKit] set {outlet} '{value}': {error}");
		}
	}
}
