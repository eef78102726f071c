using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RexMovizWin.Tests;

internal static class Setup
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "rexmoviz-tests-" + Environment.ProcessId);

    // پیش از هر تستی: libmpv-2.dll به libmpv.so.2 دبیان، و فایل موقعیت‌ها بیرون از پروفایل کاربر
    [ModuleInitializer]
    internal static void Init()
    {
        // Other names return IntPtr.Zero, which falls back to the default loader.
        NativeLibrary.SetDllImportResolver(typeof(Mpv).Assembly, (name, _, _) =>
            name == "libmpv-2.dll" ? NativeLibrary.Load("libmpv.so.2") : IntPtr.Zero);

        // موقعیت‌هایی که «اجرای قبلی» برنامه ذخیره کرده: یکی ۷.۵ روز پیش، یکی دیروز
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
        var dir = Directory.CreateDirectory(Path.Combine(ConfigDir, "RexMoviz"));
        // 180 × 3600000 ms is 7.5 days, and 86400000 ms is one day.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(dir.FullName, "video_positions.json"),
            $"{{\"video_2711128612\":{{\"Position\":100,\"SavedAtMs\":{now - 180 * 3600000L}}}," +
            $"\"video_1364416383\":{{\"Position\":100,\"SavedAtMs\":{now - 86400000L}}}}}");
    }
}
