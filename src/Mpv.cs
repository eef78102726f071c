using System;
using System.Runtime.InteropServices;

namespace RexMovizWin;

/// <summary>
/// پوشش P/Invoke روی API کلاینت libmpv (فایل libmpv-2.dll کنار برنامه).
/// همهٔ رشته‌ها UTF-8 فرستاده می‌شوند تا مسیرها و عنوان‌های فارسی درست برسند.
/// </summary>
internal static class Mpv
{
    /// <summary>
    /// Setup's import resolver matches this exact name, so renaming it here breaks the test
    /// mapping.
    /// </summary>
    private const string Lib = "libmpv-2.dll";

    // mpv_format در client.h
    private const int MPV_FORMAT_FLAG = 3;
    /// <summary>
    /// Public because tests pass it to mpv_set_option.
    /// </summary>
    public const int MPV_FORMAT_INT64 = 4;
    private const int MPV_FORMAT_DOUBLE = 5;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr mpv_create();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_initialize(IntPtr ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void mpv_terminate_destroy(IntPtr ctx);

    /// <summary>
    /// Data is an 8-byte long, so format must be MPV_FORMAT_INT64; any other format makes libmpv
    /// read the wrong size.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_option(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref long data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_option_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int mpv_set_property_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mpv_command(IntPtr ctx, IntPtr[] args);

    /// <summary>
    /// The out int overload pairs only with MPV_FORMAT_FLAG, and the out double one only with
    /// MPV_FORMAT_DOUBLE.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mpv_get_property(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out int data);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int mpv_get_property(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out double data);

    /// <summary>اجرای یک فرمان mpv با آرایهٔ رشته‌های UTF-8 که با NULL پایان می‌یابد.</summary>
    public static int Command(IntPtr ctx, params string[] args)
    {
        // The extra slot stays IntPtr.Zero and acts as the NULL terminator mpv_command requires.
        var ptrs = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++) ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            return mpv_command(ctx, ptrs);
        }
        finally
        {
            // Freeing IntPtr.Zero does nothing, so the terminator and any slots left empty by an
            // exception are safe to pass.
            foreach (var p in ptrs) Marshal.FreeCoTaskMem(p);
        }
    }

    /// <summary>خواندن ویژگی بولی؛ اگر در دسترس نباشد false.</summary>
    public static bool GetPropertyBool(IntPtr ctx, string name)
    {
        // A negative return is an mpv error code, and v is ignored then.
        return mpv_get_property(ctx, name, MPV_FORMAT_FLAG, out int v) >= 0 && v != 0;
    }

    /// <summary>خواندن ویژگی عددی؛ اگر در دسترس نباشد (مثلاً time-pos پیش از بارگذاری) صفر.</summary>
    public static double GetPropertyDouble(IntPtr ctx, string name)
    {
        // An error and a real 0 both return 0.
        return mpv_get_property(ctx, name, MPV_FORMAT_DOUBLE, out double v) >= 0 ? v : 0;
    }
}
