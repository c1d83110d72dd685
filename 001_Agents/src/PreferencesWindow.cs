/*
 * Registers a plain window subclass under the Objective-C name PreferencesWindow so the
 * preferences nib can create it; it adds no behavior of its own.
 */
using AppKit;
using Foundation;
using System;

namespace Acquisition_Agent
{
    [Register("PreferencesWindow")]
    public class PreferencesWindow : NSWindow
    {
        public PreferencesWindow(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public PreferencesWindow(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }
    }
}
