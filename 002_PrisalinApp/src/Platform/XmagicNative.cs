/*
 * Declares C# bindings to the XmagicDll native library: the Cdecl entry points and the integer and
 * string constants passed to them. createXmagic returns an nint, the same type that the effect,
 * processing, render-size, clear and destroy functions take as their first argument. The string
 * parameters are marshaled as single-byte ANSI strings. setTELicense also hands the library a
 * managed delegate for it to call back.
 */
using System.Runtime.InteropServices;

namespace Prisalin.App.Platform;

/// <summary>
/// P/Invoke surface of the Xmagic beauty-effects library (XmagicDll).
/// </summary>
internal static class XmagicNative
{
    /// <summary>
    /// No extension is given, so the runtime's library probing finds the file by name and adds the
    /// platform suffix.
    /// </summary>
    const string Dll = "XmagicDll";

    // ---- pixel-format / origin constants ----
    public const int PixelRgba32 = 0;
    /// <summary>
    /// These go in the pixelFormat argument of processCSharp.
    /// </summary>
    public const int PixelBgra32 = 1;
    /// <summary>
    /// These go in the origin argument of processCSharp.
    /// </summary>
    public const int OriginTopLeft = 0;
    public const int OriginBottomLeft = 1;

    // ---- effect name constants ----
    public const string EffectSmooth = "smooth.smooth";
    /// <summary>
    /// These keys are passed as effectName to setEffectCSharp and reach the library unchanged as
    /// ANSI text.
    /// </summary>
    public const string EffectWhiten = "beauty.lutFoundationAlpha";
    public const string EffectRosy = "smooth.rosy";
    public const string EffectEnlargeEye = "basicV7.enlargeEye";
    public const string EffectThinFace = "basicV7.natureFace";
    public const string EffectVFace = "basicV7.vFace";
    public const string EffectThinNose = "basicV7.thinNose";
    public const string EffectEyeLighten = "beauty.eyeLighten";
    public const string EffectToothWhiten = "beauty.toothWhiten";

    // ---- lifecycle ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void setXmagicLogPath([MarshalAs(UnmanagedType.LPStr)] string logPath);

    /// <summary>
    /// The callback is marshaled as a function pointer, so the caller must hold a reference to the
    /// delegate while native code may still call it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void setTELicense(
        [MarshalAs(UnmanagedType.LPStr)] string url,
        [MarshalAs(UnmanagedType.LPStr)] string key,
        TELicenseCallback callback);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void needInitQT();

    /// <summary>
    /// resDir is converted to ANSI, so non-ANSI characters in the path may not survive the
    /// conversion.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint createXmagic(
        [MarshalAs(UnmanagedType.LPStr)] string resDir,
        int width,
        int height);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void setEffectCSharp(
        nint iXmagic,
        [MarshalAs(UnmanagedType.LPStr)] string effectName,
        int effectValue,
        [MarshalAs(UnmanagedType.LPStr)] string resourcePath,
        [MarshalAs(UnmanagedType.LPStr)] string extraInfoJson);

    /// <summary>
    /// srcImage and dstImage are raw buffer addresses, so managed arrays must stay pinned for the
    /// whole call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void processCSharp(
        nint iXmagic,
        nint srcImage,
        nint dstImage,
        int pixelFormat,
        int width,
        int height,
        int orientation,
        int origin);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void setRenderSizeCSharp(nint iXmagic, int width, int height);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void clearXmagicEffectCSharp(nint iXmagic);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void destroyXmagicCSharp(nint iXmagic);

    /// <summary>TELicenseCallback(int ret, const char* data).</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int TELicenseCallback(
        int ret,
        [MarshalAs(UnmanagedType.LPStr)] string data);
}
