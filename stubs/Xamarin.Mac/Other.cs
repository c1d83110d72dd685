// Stand-in for macOS CoreGraphics, AVFoundation and ObjCRuntime (Xamarin.Mac): CGRect, camera
// authorization (always Authorized) and Runtime.GetNSObject for the handles of this stand-in's own
// managed objects (native Objective-C objects are not available here).
using System;
using System.Collections.Generic;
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
			throw new NotSupportedException($"Handle 0x{ptr.ToInt64():x} is not an object of this stand-in; native Objective-C objects are not available here.");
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
