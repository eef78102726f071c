/*
 * Each fact in MpvTests shares one fixture. The fixture writes a one-minute silent WAV under a
 * Persian temp file name and opens an mpv context with null video and audio output. It then loads
 * the file and waits until the duration is known. Because the facts share that context, each one
 * changes its state (pause, time-pos, contrast, sub-visibility). The last fact builds its own
 * context with nothing loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RexMovizWin.Tests;

/// <summary>یک دقیقه سکوت WAV که با vo/ao تهی پخش می‌شود، با همان فراخوانی‌های PlayerWindow.</summary>
public sealed class PlayingFile : IDisposable
{
    public readonly IntPtr Ctx;

    public PlayingFile()
    {
        // مسیر فارسی تا UTF-8 بودن فرمان‌ها هم آزموده شود
        string path = Path.Combine(Path.GetTempPath(), $"سکوت-{Environment.ProcessId}.wav");
        WriteSilence(path, 60);

        Ctx = Mpv.mpv_create();
        Assert.NotEqual(IntPtr.Zero, Ctx);
        Mpv.mpv_set_option_string(Ctx, "vo", "null");
        Mpv.mpv_set_option_string(Ctx, "ao", "null");
        Mpv.mpv_set_option_string(Ctx, "keep-open", "yes");
        Assert.True(Mpv.mpv_initialize(Ctx) >= 0);
        Assert.Equal(0, Mpv.Command(Ctx, "loadfile", path));
        // Command only queues loadfile, so this waits until mpv reports a duration before any fact
        // runs.
        Until(() => Mpv.GetPropertyDouble(Ctx, "duration") > 0);
    }

    /// <summary>
    /// Polls every 20 ms for up to 10 seconds, then asserts once more, so a timeout fails the test
    /// instead of hanging.
    /// </summary>
    public static void Until(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(20);
        Assert.True(done());
    }

    private static void WriteSilence(string path, int seconds)
    {
        const int rate = 8000;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + rate * seconds); w.Write("WAVEfmt "u8);
        // These are PCM format 1, one channel and 8000 Hz. The byte rate and block align are 8000
        // and 1 because each sample is one byte of 8 bits.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate); w.Write((short)1); w.Write((short)8);
        w.Write("data"u8); w.Write(rate * seconds);
        // 8000 × 60 = 480000 bytes, each set to 128, which is the silent midpoint for unsigned
        // 8-bit samples.
        var data = new byte[rate * seconds];
        Array.Fill(data, (byte)128);
        w.Write(data);
    }

    public void Dispose() => Mpv.mpv_terminate_destroy(Ctx);
}

/// <summary>
/// Facts run in no fixed order against this shared context, so each one reads the current state
/// rather than assuming it.
/// </summary>
public class MpvTests : IClassFixture<PlayingFile>
{
    private readonly IntPtr _mpv;

    public MpvTests(PlayingFile file) { _mpv = file.Ctx; }

    [Fact]
    public void TimeDisplay_ReadsDurationOfTheLoadedFile()
    {
        // Precision 1 compares after rounding to one decimal place.
        Assert.Equal(60, Mpv.GetPropertyDouble(_mpv, "duration"), 1);
    }

    [Fact]
    public void PlayPause_TogglesAsPlayerWindowDoes()
    {
        // Toggling twice leaves pause as it was for the other facts.
        for (int i = 0; i < 2; i++)
        {
            bool paused = Mpv.GetPropertyBool(_mpv, "pause");
            Mpv.mpv_set_property_string(_mpv, "pause", paused ? "no" : "yes");
            Assert.Equal(!paused, Mpv.GetPropertyBool(_mpv, "pause"));
        }
    }

    [Fact]
    public void SeekAndScrub_MoveTimePos()
    {
        // Invariant culture keeps the decimal point, so mpv receives 42.5. The one-second
        // tolerance allows for playback after the seek.
        Mpv.mpv_set_property_string(_mpv, "time-pos", 42.5.ToString(System.Globalization.CultureInfo.InvariantCulture));
        PlayingFile.Until(() => Math.Abs(Mpv.GetPropertyDouble(_mpv, "time-pos") - 42.5) < 1);
    }

    [Fact]
    public void EnhanceAndSubtitle_SetThroughCommand()
    {
        Assert.Equal(0, Mpv.Command(_mpv, "set", "contrast", "25"));
        Assert.Equal(25, Mpv.GetPropertyDouble(_mpv, "contrast"));
        // After this, sub-visibility stays off in the shared context.
        Assert.True(Mpv.GetPropertyBool(_mpv, "sub-visibility"));
        Mpv.Command(_mpv, "set", "sub-visibility", "no");
        Assert.False(Mpv.GetPropertyBool(_mpv, "sub-visibility"));
    }

    [Fact]
    public void BeforeLoad_TimePosReadsZero_AndInt64OptionIsAccepted()
    {
        IntPtr ctx = Mpv.mpv_create();
        try
        {
            long wid = 0;
            // wid is an int64 option, so it goes through the ref long overload before
            // initialization.
            Assert.Equal(0, Mpv.mpv_set_option(ctx, "wid", Mpv.MPV_FORMAT_INT64, ref wid));
            Mpv.mpv_set_option_string(ctx, "vo", "null");
            Assert.True(Mpv.mpv_initialize(ctx) >= 0);
            Assert.Equal(0, Mpv.GetPropertyDouble(ctx, "time-pos"));
            // پرش پیش از بارگذاری خطا برمی‌گرداند؛ تایمر ادامهٔ پخش به همین تکیه دارد
            Assert.True(Mpv.mpv_set_property_string(ctx, "time-pos", "30") < 0);
            // The get fails for an unknown name, so the result is false.
            Assert.False(Mpv.GetPropertyBool(ctx, "no-such-property"));
        }
        finally { Mpv.mpv_terminate_destroy(ctx); }
    }
}
