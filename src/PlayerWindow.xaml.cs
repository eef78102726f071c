/*
 * Plays a video URL through libmpv embedded in a WPF window, covers it with a filling-ring splash
 * until playback starts, and remembers where each video was left off. On load, PlayerWindow sets
 * mpv options, binds mpv to the video panel's window handle, starts mpv, loads the file, and asks
 * VideoState for a resume point. ControlsOverlay calls back into the window through
 * IPlayerCallback, and the window keeps that overlay aligned with the video area. A five-second
 * timer and the Closed handler both write the position to VideoState, which keeps one JSON file of
 * entries keyed by a hash of the URL. SplashWindow closes either with an animation once playback
 * is ready or at once when the player closes.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RexMovizWin;

/// <summary>
/// پنجرهٔ پخش‌گر ویدیو بر پایهٔ libmpv.
/// </summary>
public partial class PlayerWindow : Window, ControlsOverlay.IPlayerCallback
{
    /// <summary>
    /// Native mpv handle; zero means mpv was never created or has already been destroyed, and the
    /// Closed handler and the timer callbacks check it before calling into mpv.
    /// </summary>
    private IntPtr _mpv = IntPtr.Zero;
    private readonly string _url;
    private readonly string _title;
    private ControlsOverlay? _controls;
    private SplashWindow? _splash;
    /// <summary>
    /// Autosave interval; each tick can rewrite the whole JSON position file through VideoState.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _enhanceEnabled;
    /// <summary>
    /// Tracked locally, not read back from mpv, so each call to OnScreenMode flips it and pushes
    /// the matching keepaspect value.
    /// </summary>
    private bool _stretchToFill;
    private const double SeekSeconds = 10.0;

    public PlayerWindow(string url, string title)
    {
        InitializeComponent();
        _url = url;
        _title = title ?? "";

        // These handlers are wired in the constructor so that mpv creation waits until the window
        // exists and VideoPanel has a native handle.
        Loaded += PlayerWindow_Loaded;
        Closed += PlayerWindow_Closed;
        KeyDown += PlayerWindow_KeyDown;
        // پنل مدیریت همراه پنجره حرکت / تغییر اندازه / تمام‌صفحه شود
        LocationChanged += (_, _) => SyncOverlayBounds();
        SizeChanged += (_, _) => SyncOverlayBounds();
        StateChanged += (_, _) => SyncOverlayBounds();
    }

    private void PlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Every failure path below shows a message and closes the window, so
            // PlayerWindow_Closed still runs its cleanup.
            _mpv = Mpv.mpv_create();
            if (_mpv == IntPtr.Zero)
            {
                MessageBox.Show("ساخت پلیر mpv ناموفق بود.", "RexMoviz",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            // پیکربندی پیش از راه‌اندازی
            ApplyMpvOptions();

            // پنجرهٔ mpv به پنل ویدیو متصل می‌شود (WinForms HwndHost)
            long wid = VideoPanel.Handle.ToInt64();
            // The wid option is set before mpv_initialize so mpv draws into the hosted panel
            // instead of opening its own window.
            Mpv.mpv_set_option(_mpv, "wid", Mpv.MPV_FORMAT_INT64, ref wid);

            // A negative return is an mpv error code; it is shown to the user as the number.
            int initResult = Mpv.mpv_initialize(_mpv);
            if (initResult < 0)
            {
                MessageBox.Show($"راه‌اندازی mpv ناموفق بود (کد {initResult}).", "RexMoviz",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            // موقعیت پخش ادامه‌داده‌شده
            double resume = VideoState.GetResumePosition(_url);

            // بارگذاری آدرس ویدیو
            if (!string.IsNullOrWhiteSpace(_url))
            {
                Mpv.Command(_mpv, "loadfile", _url);

                // اسپلش بارگذاری تا وقتی پخش واقعاً شروع شود (یا بارگذاری ناموفق شود)
                _splash = new SplashWindow(this);
                _splash.Show();
                // Polls every 200 ms and keeps waiting while the handle is live, the position is
                // still zero or less, and mpv is not idle. It stops once playback reports a
                // positive time, mpv goes idle (for example, a failed load), or the handle has
                // been cleared on close.
                var readyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                readyTimer.Tick += (_, _) =>
                {
                    // After close, _mpv is zero, so this tick stops the timer; CompleteAndClose
                    // then does nothing because CloseNow already set the splash's finishing flag.
                    if (_mpv != IntPtr.Zero && GetCurrentPosition() <= 0 && !Mpv.GetPropertyBool(_mpv, "idle-active")) return;
                    readyTimer.Stop();
                    _splash.CompleteAndClose();
                };
                readyTimer.Start();
            }

            // شروع پخش از موقعیت ادامه‌داده‌شده (کمی بعد از بارگذاری فایل؛ تا فایل بارگذاری نشده، دوباره تلاش می‌شود)
            if (resume > 0)
            {
                // Retries every 1.2 s because time-pos can only be set once the file is loaded; a
                // negative result keeps the timer running. Success, an exception, or a cleared
                // handle stops it.
                var resumeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                resumeTimer.Tick += (_, _) =>
                {
                    // The value is formatted with the invariant culture so mpv always gets a dot
                    // decimal, e.g. 115.5, whatever the system locale is.
                    try { if (_mpv != IntPtr.Zero && Mpv.mpv_set_property_string(_mpv, "time-pos", resume.ToString(CultureInfo.InvariantCulture)) < 0) return; }
                    catch { }
                    resumeTimer.Stop();
                };
                resumeTimer.Start();
            }

            // ذخیرهٔ خودکار موقعیت
            _saveTimer.Tick += SaveTimer_Tick;
            _saveTimer.Start();

            // ساخت پنل کنترل همپوشان
            _controls = new ControlsOverlay(this, _title) { Owner = this };
            // The overlay is a separate owned window, so its bounds are copied from HostBox right
            // after it is shown and again on every move, resize or state change.
            _controls.Show();
            SyncOverlayBounds();
        }
        catch (DllNotFoundException)
        {
            MessageBox.Show("فایل libmpv-2.dll پیدا نشد.\nلطفاً مطمئن شوید libmpv-2.dll کنار برنامه قرار دارد.",
                "RexMoviz", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"خطا در پخش: {ex.Message}", "RexMoviz", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// پیکربندی libmpv پیش از راه‌اندازی: دیکد، کش، مقیاس‌دهی و زیرنویس.
    /// </summary>
    private void ApplyMpvOptions()
    {
        // Every option is passed to mpv as a string; all of them are applied before mpv_initialize
        // runs in the Loaded handler.
        void Opt(string name, string val) => Mpv.mpv_set_option_string(_mpv, name, val);

        // دیکد
        Opt("profile", "fast");
        Opt("hwdec", "auto");
        Opt("vo", "gpu");
        Opt("vd-lavc-fast", "yes");
        Opt("vd-lavc-skiploopfilter", "nonkey");
        Opt("vd-lavc-framedrop", "nonref");

        // حافظه و کش
        Opt("cache", "yes");
        // Playback waits for the cache at first start and pauses up to 5 seconds to refill it when
        // it runs dry.
        Opt("cache-pause-initial", "yes");
        Opt("cache-pause-wait", "5");
        Opt("demuxer-readahead-secs", "30");
        Opt("demuxer-max-bytes", "32000000");   // ~۳۲ مگابایت به جلو
        Opt("demuxer-max-back-bytes", "32000000"); // ~۳۲ مگابایت به عقب ← پرش عقب در بافر

        // مقیاس‌دهی سبک
        Opt("scale", "bilinear");
        Opt("cscale", "bilinear");
        Opt("dscale", "bilinear");
        Opt("scale-antiring", "0");
        Opt("cscale-antiring", "0");

        // خاموش کردن پردازش‌های اضافه
        Opt("deband", "no");
        Opt("correct-downscaling", "no");
        Opt("sigmoid-upscaling", "no");
        Opt("video-sync", "audio");
        // With hr-seek off, seeks from the arrow keys and scrubbing land on nearby keyframes
        // rather than the exact second.
        Opt("hr-seek", "no");
        Opt("vd-lavc-dr", "yes");
        Opt("vd-lavc-film-grain", "cpu");

        // Hardware decoding is limited to the codecs in this list; other codecs fall back to
        // software decoding.
        Opt("hwdec-codecs", "h264,hevc,mpeg4,mpeg2video,vp8,vp9,av1");

        // زیرنویس
        Opt("sub-auto", "all");
        // With sub-auto set to all, external subtitle files are picked up from the video's folder
        // and from these colon-separated subfolder names.
        Opt("sub-file-paths", "sub:subs:subtitles:Sub:Subs:Subtitles");
        // فونت زیرنویس از پوشهٔ fonts کنار برنامه
        try
        {
            var fonts = Path.Combine(AppContext.BaseDirectory, "fonts");
            // The custom subtitle font is used only when the fonts folder exists next to the
            // executable; otherwise mpv's default font stays in effect.
            if (Directory.Exists(fonts)) { Opt("sub-fonts-dir", fonts); Opt("sub-font", "Bahij Titr"); }
        }
        catch { }
        Opt("sub-font-size", "90");
        Opt("sub-color", "#FF9800");
        Opt("sub-border-color", "#000000");
        Opt("sub-border-size", "4");
        Opt("sub-bold", "yes");
        Opt("sub-ass-line-spacing", "-17");
        Opt("sub-pos", "100");
        // Preferred subtitle languages in priority order: the Persian codes first, then English.
        Opt("slang", "fa,per,fas,pes,far,ir,ira,iran,persian,en,eng,english");
        Opt("sub-fix-timing", "yes");
        Opt("demuxer-mkv-subtitle-preroll", "yes");
        Opt("sub-ass-vsfilter-blur-compat", "yes");
        Opt("sub-visibility", "yes");

        // keep-open stops mpv from unloading at the end of the file, so time-pos and duration can
        // still be read for the end-of-video check.
        Opt("keep-open", "yes");
        Opt("force-window", "yes");
    }

    /// <summary>
    /// پنل مدیریت را دقیقاً روی ناحیهٔ ویدیو می‌نشاند (در حالت بیشینه هم، که Left/Top پنجره درست نیستند).
    /// </summary>
    private void SyncOverlayBounds()
    {
        if (_controls == null) return;
        try
        {
            // The source is null before HostBox is attached to a visible window, and the method
            // then leaves the overlay where it is.
            var source = PresentationSource.FromVisual(HostBox);
            if (source?.CompositionTarget == null) return;
            // PointToScreen returns device pixels, while window Left/Top use device-independent
            // units. For example, at 150% scaling the device point (300,150) becomes (200,100).
            var topLeft = source.CompositionTarget.TransformFromDevice.Transform(HostBox.PointToScreen(new Point(0, 0)));
            _controls.Left = topLeft.X;
            _controls.Top = topLeft.Y;
            _controls.Width = HostBox.ActualWidth;
            _controls.Height = HostBox.ActualHeight;
        }
        catch { /* موقعیتی که هنوز آماده نیست */ }
    }

    // ==================== عملیات پخش ====================

    public void OnPlayPause()
    {
        // Reads the current pause state and writes its opposite, so one call toggles playback.
        bool paused = Mpv.GetPropertyBool(_mpv, "pause");
        Mpv.mpv_set_property_string(_mpv, "pause", paused ? "no" : "yes");
    }

    public void OnSeekForward()
    {
        double pos = GetCurrentPosition() + SeekSeconds;
        Mpv.mpv_set_property_string(_mpv, "time-pos",
            pos.ToString(CultureInfo.InvariantCulture));
    }

    public void OnSeekBackward()
    {
        // Backward seeks clamp at zero, so from 6 s the target is 0 rather than −4; forward seeks
        // add 10 s without a clamp.
        double pos = Math.Max(0, GetCurrentPosition() - SeekSeconds);
        Mpv.mpv_set_property_string(_mpv, "time-pos",
            pos.ToString(CultureInfo.InvariantCulture));
    }

    public void OnScrubTo(double positionSeconds)
    {
        Mpv.mpv_set_property_string(_mpv, "time-pos",
            positionSeconds.ToString(CultureInfo.InvariantCulture));
    }

    public bool IsPlaying()
    {
        return !Mpv.GetPropertyBool(_mpv, "pause");
    }

    public double GetCurrentPosition()
    {
        return Mpv.GetPropertyDouble(_mpv, "time-pos");
    }

    public double GetDuration()
    {
        return Mpv.GetPropertyDouble(_mpv, "duration");
    }

    public void OnBack()
    {
        Close();
    }

    private void SaveTimer_Tick(object? sender, EventArgs e)
    {
        // A zero handle means the player is gone, so no position is read.
        if (_mpv == IntPtr.Zero) return;
        double pos = GetCurrentPosition();
        double dur = GetDuration();
        // Positions of zero or less are never saved, which keeps an unstarted or failed load from
        // overwriting a stored resume point.
        if (pos <= 0) return;
        // وقتی پخش به آخر رسیده، موقعیت ذخیره‌شده پاک می‌شود
        if (dur > 0 && pos >= dur - 5) { VideoState.ClearPosition(_url); return; }
        // Within 5 s of the end the entry is cleared instead; e.g. with duration 3600 and position
        // 3596 the video counts as finished.
        VideoState.SavePosition(_url, pos);
    }

    /// <summary>تغییر افکت Enhance روی تصویر ویدیو (روشن/خاموش)</summary>
    public void OnEnhance()
    {
        // Each call flips the flag; turning it off puts contrast, gamma and sharpen back to 0
        // instead of restoring earlier values.
        _enhanceEnabled = !_enhanceEnabled;
        if (_enhanceEnabled)
        {
            // کنتراست بیشتر، گامای کمتر و تیزی بیشتر
            Mpv.Command(_mpv, "set", "contrast", "25");
            Mpv.Command(_mpv, "set", "gamma", "-12");
            Mpv.Command(_mpv, "set", "sharpen", "1.5");
        }
        else
        {
            Mpv.Command(_mpv, "set", "contrast", "0");
            Mpv.Command(_mpv, "set", "gamma", "0");
            Mpv.Command(_mpv, "set", "sharpen", "0");
        }
    }

    /// <summary>تغییر زیرنویس (روشن/خاموش)</summary>
    public void OnSubtitle()
    {
        bool visible = Mpv.GetPropertyBool(_mpv, "sub-visibility");
        Mpv.Command(_mpv, "set", "sub-visibility", visible ? "no" : "yes");
    }

    /// <summary>تغییر حالت نمایش ویدیو: کشیدن به کل نما یا حفظ نسبت تصویر</summary>
    public void OnScreenMode()
    {
        _stretchToFill = !_stretchToFill;
        if (_stretchToFill)
        {
            // Turning keepaspect off stretches the video to fill the panel; turning it on restores
            // letterboxing.
            Mpv.mpv_set_property_string(_mpv, "keepaspect", "no");
        }
        else
        {
            Mpv.mpv_set_property_string(_mpv, "keepaspect", "yes");
        }
        // Tells the overlay the new mode so its button state matches.
        _controls?.SetScreenModeStretched(_stretchToFill);
    }

    // ==================== کلیدهای میانبر ====================

    private void PlayerWindow_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Keys not listed here are not marked handled and pass on as usual.
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Space:
                OnPlayPause();
                e.Handled = true;
                break;
            case Key.Right:
                OnSeekForward();
                _controls?.ShowControls();
                e.Handled = true;
                break;
            case Key.Left:
                OnSeekBackward();
                _controls?.ShowControls();
                e.Handled = true;
                break;
        }
    }

    private void PlayerWindow_Closed(object sender, EventArgs e)
    {
        // آخرین موقعیت پخش ذخیره می‌شود (برای ادامه در بار بعد). اگر فیلم به آخر رسیده باشد، پاک می‌شود.
        try
        {
            // The last position is read while mpv is still alive; the terminate call below must
            // come after this block.
            if (_mpv != IntPtr.Zero)
            {
                double pos = GetCurrentPosition();
                double dur = GetDuration();
                if (pos > 0)
                {
                    if (dur > 0 && pos >= dur - 5) VideoState.ClearPosition(_url);
                    else VideoState.SavePosition(_url, pos);
                }
            }
        }
        catch { }

        // Timers and the splash are stopped before mpv is destroyed so no callback reaches a freed
        // handle in between.
        _saveTimer.Stop();
        _splash?.CloseNow();

        _controls?.StopTimers();
        _controls?.Close();
        _controls = null;

        // Clearing the field after destruction makes any later timer tick see a zero handle and
        // skip its mpv calls.
        if (_mpv != IntPtr.Zero)
        {
            try { Mpv.mpv_terminate_destroy(_mpv); } catch { }
            _mpv = IntPtr.Zero;
        }
    }
}

/// <summary>
/// اسپلش بارگذاری: لوگو داخل یک حلقهٔ نارنجی در حال پر شدن، که روی پنجرهٔ پخش‌گر
/// و هم‌اندازهٔ آن نمایش داده می‌شود و در پایان محو و بسته می‌شود.
/// </summary>
public sealed class SplashWindow : Window
{
    private static readonly System.Windows.Media.Color Navy = System.Windows.Media.Color.FromRgb(0x1B, 0x1F, 0x2A);

    private readonly System.Windows.Shapes.Ellipse _ring;
    private readonly System.Windows.Controls.Viewbox _box;
    /// <summary>
    /// Length of one dash in stroke-thickness units; a dash and a gap of this length together span
    /// the ring.
    /// </summary>
    private readonly double _dashUnit;
    private DispatcherTimer? _creep;
    /// <summary>
    /// Fraction of the ring drawn, starting at 0.05 so a small arc shows right away.
    /// </summary>
    private double _progress; // ۰ تا ۱
    private bool _finishing;

    public SplashWindow(Window owner)
    {
        _progress = 0.05;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        // Activated نباشد تا فوکس ورودی پنجرهٔ پخش‌گر را نگیرد.
        ShowActivated = false;
        Topmost = true;
        Background = new System.Windows.Media.SolidColorBrush(Navy);
        SnapsToDevicePixels = true;

        // A fixed 100×100 layout that the Viewbox scales to whatever size CoverOwner picks.
        var content = new System.Windows.Controls.Grid { Width = 100, Height = 100 };
        // حلقهٔ نارنجی که به اندازهٔ پیشرفت پر می‌شود؛ از بالا آغاز می‌شود.
        const double size = 92;
        const double w = 5;
        // An Ellipse stroke is drawn inside its bounds, so the stroke's centre line has diameter
        // size − w = 87, giving a circumference of about 273.3.
        double circumference = System.Math.PI * (size - w);
        // WPF measures dash arrays in multiples of StrokeThickness, so 273.3 / 5 ≈ 54.7 units is
        // one full turn; a dash offset of dashUnit × (1 − progress) leaves exactly progress of the
        // ring visible.
        _dashUnit = circumference / w;
        _ring = new System.Windows.Shapes.Ellipse
        {
            Width = size,
            Height = size,
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00)),
            StrokeThickness = w,
            StrokeDashCap = System.Windows.Media.PenLineCap.Round,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { _dashUnit, _dashUnit },
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(-90),
        };
        // Sets the starting offset to 0.95 × dashUnit, so 5% of the ring is visible before the
        // window is shown.
        UpdateRing();
        content.Children.Add(_ring);

        // لوگوی داخلی
        var logo = BuildLogo();
        if (logo != null) content.Children.Add(logo);

        // ظرف مقیاس‌پذیر. اندازه در CoverOwner با اندازهٔ پنجرهٔ پخش‌گر تنظیم می‌شود.
        _box = new System.Windows.Controls.Viewbox
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = content,
        };

        var root = new System.Windows.Controls.Grid();
        root.Children.Add(_box);
        Content = root;

        // Sized once here and again from the owner's LocationChanged and SizeChanged events.
        CoverOwner();

        // به حرکت/تغییر اندازهٔ پنجرهٔ پخش‌گر واکنش نشان می‌دهد
        owner.LocationChanged += OwnerChanged;
        owner.SizeChanged += OwnerChanged;
        // Unsubscribing on close stops the player window's events from keeping this splash alive
        // or resizing it after it closes.
        Closed += (_, __) =>
        {
            owner.LocationChanged -= OwnerChanged;
            owner.SizeChanged -= OwnerChanged;
        };

        Loaded += (_, __) =>
        {
            StartCreep();
        };
    }

    private void OwnerChanged(object? sender, EventArgs e)
    {
        CoverOwner();
    }

    /// <summary>
    /// این پنجره را هم‌اندازه و هم‌مکان پنجرهٔ پخش‌گر می‌کند تا روی ویدیو بنشیند.
    /// </summary>
    private void CoverOwner()
    {
        if (Owner == null) return;
        try
        {
            Left = Owner.Left;
            Top = Owner.Top;
            Width = Owner.ActualWidth;
            Height = Owner.ActualHeight;
            // دایره در مرکز، ~۷۰٪ از بعد کوچک پنجرهٔ پخش‌گر
            double box = 0.7 * System.Math.Min(Width, Height);
            // The ring box is 70% of the shorter side; for a 1280×720 owner it is 504×504. A zero
            // size before layout is skipped.
            if (box > 0) { _box.Width = box; _box.Height = box; }
        }
        catch { /* موقعیتی که هنوز آماده نیست */ }
    }

    private void UpdateRing()
    {
        // Offset dashUnit × (1 − p): at p = 0.9 the offset is 0.1 × dashUnit and 90% of the ring
        // is drawn.
        _ring.StrokeDashOffset = _dashUnit * (1 - _progress);
    }

    /// <summary>پیشرفت تدریجی به سمت ۹۰٪ تا زمان واقعی آماده شدن پخش.</summary>
    private void StartCreep()
    {
        // Fake progress from 0.05 to 0.9 at +0.012 every 45 ms takes 71 ticks, about 3.2 s, and
        // then holds until CompleteAndClose.
        _creep = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
        _creep.Tick += (_, __) =>
        {
            _progress = System.Math.Min(0.9, _progress + 0.012);
            UpdateRing();
            if (_progress >= 0.9) { _creep?.Stop(); _creep = null; }
        };
        _creep.Start();
    }

    /// <summary>پر کردن حلقه تا ۱۰۰٪، سپس محو شدن و بستن.</summary>
    public void CompleteAndClose()
    {
        // The guard makes repeated calls, or a call after CloseNow, do nothing.
        if (_finishing) return;
        _finishing = true;
        _creep?.Stop();
        _creep = null;

        // Animates the dash offset from its current value to 0 over 220 ms, which fills the
        // remaining ring from wherever the creep stopped.
        var a = new System.Windows.Media.Animation.DoubleAnimation(
            _dashUnit * (1 - _progress), 0, TimeSpan.FromMilliseconds(220));
        a.Completed += (_, __) =>
        {
            // After the ring is full, the fade waits 120 ms, then drops opacity to 0 over 320 ms,
            // and the window closes when the fade ends.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320))
            {
                BeginTime = TimeSpan.FromMilliseconds(120),
            };
            fade.Completed += (_, __2) =>
            {
                try { Close(); } catch { }
            };
            BeginAnimation(OpacityProperty, fade);
        };
        _ring.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, a);
    }

    /// <summary>بستن فوری بدون انیمیشن.</summary>
    public void CloseNow()
    {
        // Setting the flag here makes any later CompleteAndClose return early.
        _finishing = true;
        _creep?.Stop();
        _creep = null;
        try { Close(); } catch { }
    }

    private System.Windows.FrameworkElement? BuildLogo()
    {
        try
        {
            var svgPath = System.IO.Path.Combine(AppContext.BaseDirectory, "logo.svg");
            if (!System.IO.File.Exists(svgPath)) return null;

            var svg = System.IO.File.ReadAllText(svgPath);
            // The canvas is 100×100 unless the viewBox gives width and height; a failed TryParse
            // writes 0 into that value.
            double w = 100, h = 100;
            var vb = System.Text.RegularExpressions.Regex.Match(svg, @"viewBox\s*=\s*""([^""]+)""");
            if (vb.Success)
            {
                var parts = vb.Groups[1].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4)
                {
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out w);
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out h);
                }
            }

            var canvas = new System.Windows.Controls.Canvas { Width = w, Height = h };
            // Only <path> tags are read, each becoming a WPF Path; other SVG elements are ignored.
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(svg, @"<path\b[^>]*>"))
            {
                var node = m.Value;
                var dMatch = System.Text.RegularExpressions.Regex.Match(node, @"\bd\s*=\s*""([^""]*)""");
                if (!dMatch.Success) continue;

                // White is used unless the fill attribute is a '#' colour; named colours and none
                // fall back to white.
                string fill = "#FFFFFF";
                var fillMatch = System.Text.RegularExpressions.Regex.Match(node, @"\bfill\s*=\s*""([^""]*)""");
                if (fillMatch.Success && fillMatch.Groups[1].Value.StartsWith("#"))
                    fill = fillMatch.Groups[1].Value;

                try
                {
                    // Path data that WPF cannot parse throws here and only that path is skipped.
                    var geom = System.Windows.Media.Geometry.Parse(dMatch.Groups[1].Value);
                    var brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fill)!;
                    canvas.Children.Add(new System.Windows.Shapes.Path { Data = geom, Fill = brush });
                }
                catch { }
            }

            // No drawable paths means no logo, and the splash shows only the ring.
            if (canvas.Children.Count == 0) return null;
            return new System.Windows.Controls.Viewbox
            {
                Width = 90,
                Height = 90,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = canvas,
            };
        }
        catch { return null; }
    }
}

/// <summary>
/// حافظهٔ موقعیت پخش هر ویدیو در یک فایل JSON، برای ادامهٔ پخش در دفعهٔ بعد.
/// موقعیت‌ها تا ۷ روز معتبرند.
/// </summary>
internal static class VideoState
{
    /// <summary>
    /// A saved position of 125 s resumes at 115 s; positions of 10 s or less start from the
    /// beginning.
    /// </summary>
    private const double ResumeOffsetSeconds = 10.0; // ادامهٔ پخش کمی عقب‌تر از موقعیت ذخیره‌شده
    private const int ValidDays = 7;
    private static readonly string FilePath = GetFilePath();

    /// <summary>
    /// Serialized as the dictionary value; SavedAtMs is Unix time in milliseconds, used for the
    /// seven-day expiry.
    /// </summary>
    private class Entry { public double Position { get; set; } public long SavedAtMs { get; set; } }

    private static string GetFilePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RexMoviz");
        try { Directory.CreateDirectory(dir); } catch { }
        return Path.Combine(dir, "video_positions.json");
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
                if (d != null) return d;
            }
        }
        catch { }
        return new Dictionary<string, Entry>();
    }

    private static void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_data);
            File.WriteAllText(FilePath, json, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    // کلید پایدار FNV-1a از آدرس ویدیو
    private static string KeyOf(string url)
    {
        // These are the 32-bit FNV offset basis and prime; the multiply wraps in unchecked uint
        // arithmetic and the result is written in decimal after the prefix.
        uint h = 2166136261;
        foreach (char c in url) { h ^= c; h *= 16777619; }
        return "video_" + h.ToString();
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void SavePosition(string url, double positionSeconds)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (positionSeconds <= 0) return;
        // An existing entry for the same URL is replaced, and the whole dictionary is rewritten to
        // disk on every call.
        _data[KeyOf(url)] = new Entry { Position = positionSeconds, SavedAtMs = NowMs() };
        Save();
    }

    public static double GetResumePosition(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return 0;
        if (!_data.TryGetValue(KeyOf(url), out var e) || e == null) return 0;
        // 86,400,000 ms is one day; an entry aged 7.0 days or more is ignored but stays in the
        // file.
        if ((NowMs() - e.SavedAtMs) / 86400000.0 >= ValidDays) return 0;
        if (e.Position <= ResumeOffsetSeconds) return 0;
        return e.Position - ResumeOffsetSeconds;
    }

    /// <summary>حذف موقعیت پخش ذخیره‌شده برای یک ویدیو</summary>
    public static void ClearPosition(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // The file is rewritten only when an entry was actually removed.
        if (_data.Remove(KeyOf(url))) Save();
    }

    /// <summary>
    /// Static fields initialize in textual order, so FilePath above is already set when Load reads
    /// it; a missing or unreadable file yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, Entry> _data = Load();
}
