/*
 * These facts test VideoState's saved positions in video_positions.json. That file sits under the
 * temp config directory that Setup prepares. Resuming returns the saved position minus ten
 * seconds, which becomes 0 at ten seconds or less. Saving zero keeps the previous value.
 */
using System.IO;
using Xunit;

namespace RexMovizWin.Tests;

public class VideoStateTests
{
    [Fact]
    public void ResumesTenSecondsEarlier_AndKeepsItInTheFile()
    {
        VideoState.SavePosition("C:\\فیلم\\سریال.mkv", 125.5);
        // 125.5 − 10 = 115.5, while the file keeps the unadjusted 125.5.
        Assert.Equal(115.5, VideoState.GetResumePosition("C:\\فیلم\\سریال.mkv"));
        Assert.Contains("125.5", File.ReadAllText(Path.Combine(Setup.ConfigDir, "RexMoviz", "video_positions.json")));

        // موقعیت صفر یا منفی ذخیره نمی‌شود و قبلی می‌ماند
        VideoState.SavePosition("C:\\فیلم\\سریال.mkv", 0);
        Assert.Equal(115.5, VideoState.GetResumePosition("C:\\فیلم\\سریال.mkv"));
    }

    [Fact]
    public void ReadsPositionsSavedByAnEarlierRun_UpToSevenDays()
    {
        // Setup saved position 100 a day ago and 7.5 days ago. The fresh entry gives 100 − 10 =
        // 90, and the stale one gives 0.
        Assert.Equal(90, VideoState.GetResumePosition("D:\\فیلم\\دیروز.mkv"));
        Assert.Equal(0, VideoState.GetResumePosition("https://example.com/old.mp4"));
    }

    [Fact]
    public void GivesZero_ForTenSecondsOrLess_ClearedOrBlank()
    {
        VideoState.SavePosition("https://example.com/short.mp4", 10);
        // 10 − 10 leaves nothing to resume, so the result is 0.
        Assert.Equal(0, VideoState.GetResumePosition("https://example.com/short.mp4"));

        VideoState.SavePosition("https://example.com/done.mp4", 300);
        VideoState.ClearPosition("https://example.com/done.mp4");
        Assert.Equal(0, VideoState.GetResumePosition("https://example.com/done.mp4"));

        Assert.Equal(0, VideoState.GetResumePosition(" "));
    }
}
