// Stand-in for macOS CoreGraphics, AVFoundation and ObjCRuntime (Xamarin.Mac): CGRect, camera
// authorization (always Authorized) and Runtime.GetNSObject for the handles of this stand-in's own
// managed objects and of the native stand-ins' objects (JSON text).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Foundation;

namespace CoreGraphics
{
	/// <summary>nfloat is double on 64-bit macOS, so double here.</summary>
	public struct CGRect
	{
		public CGRect(double x, double y, double width, double height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public double X { get; set; }

		public double Y { get; set; }

		public double Width { get; set; }

		public double Height { get; set; }

		public override string ToString() => $"{{X={X},Y={Y},Width={Width},Height={Height}}}";
	}
}

namespace AVFoundation
{
	public enum AVAuthorizationMediaType
	{
		Video = 0,
		Audio = 1,
	}

	public enum AVAuthorizationStatus : long
	{
		NotDetermined = 0,
		Restricted = 1,
		Denied = 2,
		Authorized = 3,
	}

	public delegate void AVRequestAccessStatus(bool accessGranted);

	public class AVCaptureDevice : NSObject
	{
		public static AVAuthorizationStatus GetAuthorizationStatus(AVAuthorizationMediaType mediaType) => AVAuthorizationStatus.Authorized;

		public static void RequestAccessForMediaType(AVAuthorizationMediaType mediaType, AVRequestAccessStatus completion)
		{
			completion?.Invoke(true);
		}
	}
}

namespace ObjCRuntime
{
	public static class Runtime
	{
		static readonly Dictionary<IntPtr, WeakReference<NSObject>> objects = new Dictionary<IntPtr, WeakReference<NSObject>>();
		static long lastHandle = 0x10000;

		public static NSObject GetNSObject(IntPtr ptr)
		{
			if (ptr == IntPtr.Zero)
				return null;
			lock (objects)
			{
				if (objects.TryGetValue(ptr, out var reference) && reference.TryGetTarget(out var obj))
					return obj;
			}
			// A handle no managed object has comes from a native stand-in (QuartzCore's window list): it points at
			// the object written as JSON text, read here into the matching Foundation objects.
			return FromJson(JsonDocument.Parse(Marshal.PtrToStringUTF8(ptr)).RootElement);
		}

		static NSObject FromJson(JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Array:
					return NSArray.FromNSObjects(element.EnumerateArray().Select(FromJson).ToArray());
				case JsonValueKind.Object:
					var properties = element.EnumerateObject().ToArray();
					return NSDictionary.FromObjectsAndKeys(properties.Select(p => FromJson(p.Value)).ToArray(), properties.Select(p => (NSObject)new NSString(p.Name)).ToArray());
				case JsonValueKind.Number:
					return new NSNumber(element.GetInt64());
				default:
					return new NSString(element.GetString());
			}
		}

		public static T GetNSObject<T>(IntPtr ptr) where T : NSObject => (T)GetNSObject(ptr);

		internal static IntPtr NewHandle() => new IntPtr(Interlocked.Add(ref lastHandle, 16));

		internal static void Register(NSObject obj)
		{
			lock (objects)
				objects[obj.Handle] = new WeakReference<NSObject>(obj);
		}

		internal static void Unregister(IntPtr handle)
		{
			lock (objects)
				objects.Remove(handle);
		}
	}
}
