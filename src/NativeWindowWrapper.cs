/*
 * Wraps a raw window handle so it can be passed wherever an IWin32Window is expected.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
namespace PasscodeGen
{
    public class NativeWindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;
        public NativeWindowWrapper(IntPtr handle) { _hwnd = handle; }
        public IntPtr Handle { get { return _hwnd; } }
    }
}
