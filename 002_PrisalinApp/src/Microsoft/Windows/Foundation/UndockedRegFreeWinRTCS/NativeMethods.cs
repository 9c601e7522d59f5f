using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// Loads the Windows App Runtime components; a nonzero return is an error HRESULT and should be
/// checked before any runtime type is used.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Ensures the Windows App Runtime components are loaded.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
