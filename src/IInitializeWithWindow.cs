using System;
using System.Runtime.InteropServices;

namespace pcdMagic
{
    /// <summary>
    /// The Windows shell's interface through which a desktop program hands its window to a store
    /// object; desktop programs declare it themselves.
    /// </summary>
    [ComImport]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }
}
