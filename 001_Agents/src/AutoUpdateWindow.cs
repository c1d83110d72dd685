/*
 * Registers a plain window subclass under the Objective-C name AutoUpdateWindow so the update nib
 * can create it; it adds no behavior of its own.
 */
using System;

using Foundation;
using AppKit;

namespace Acquisition_Agent
{
	[Register ("AutoUpdateWindow")]
	public class AutoUpdateWindow : NSWindow
	{
        public AutoUpdateWindow(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public AutoUpdateWindow(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
