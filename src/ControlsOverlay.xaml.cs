/*
 * Shows a playback control layer over a player that it reads and drives only through
 * IPlayerCallback. A one-second timer polls the callback for play state, position and duration and
 * refreshes the icon, time labels and a 0–100 seek slider, while a five-second timer hides the
 * controls unless a button press restarts it. While the slider is dragged, polling leaves the
 * slider alone, and on release or click its percentage is turned into seconds for OnScrubTo. The
 * owner calls SetScreenModeStretched after changing the screen mode and StopTimers when finished
 * with the overlay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RexMovizWin
{
    public partial class ControlsOverlay : Window
    {
        public interface IPlayerCallback
        {
            void OnPlayPause();
            void OnSeekForward();
            void OnSeekBackward();
            void OnScrubTo(double positionSeconds);
            bool IsPlaying();
            double GetCurrentPosition();
            double GetDuration();
            void OnBack();
            void OnEnhance();
            void OnSubtitle();
            void OnScreenMode();
        }

        private readonly DispatcherTimer _update = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// The hide timer acts as a one-shot: its tick handler stops it before hiding.
        /// </summary>
        private readonly DispatcherTimer _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        private readonly IPlayerCallback _cb;
        /// <summary>
        /// Stays 0 until the callback first reports a positive duration, then is kept for good.
        /// </summary>
        private double _duration;
        /// <summary>
        /// True from DragStarted to DragCompleted on the seek slider.
        /// </summary>
        private bool _userSeeking;
        private bool _controlsVisible = true;
        private bool _enhanceEnabled;
        private bool _subtitleEnabled = true;

        public ControlsOverlay(IPlayerCallback callback, string title)
        {
            InitializeComponent();
            _cb = callback;
            TitleText.Text = title ?? "";

            _update.Tick += (_, __) => Tick();
            _hide.Tick += (_, __) => { _hide.Stop(); HideControls(); };
            // Showing the controls on load also starts the first five-second hide countdown.
            Loaded += (_, __) => { ShowControls(); _update.Start(); };
        }

        private static string FormatTime(double seconds)
        {
            // Whole seconds only, with hours shown only when nonzero: 3725 gives 1 h, 2 m, 5 s, so
            // "01:02:05", while 125 gives "02:05" and a negative value gives "00:00".
            if (seconds < 0) seconds = 0;
            long total = (long)seconds;
            long h = total / 3600;
            long m = (total % 3600) / 60;
            long s = total % 60;
            return h > 0 ? $"{h:00}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
        }

        private void Tick()
        {
            // Any exception from the callback is swallowed, so the timer keeps ticking.
            try
            {
                UpdatePlayPauseIcon();
                // Duration is asked for again on every tick until it comes back positive.
                if (_duration <= 0)
                {
                    double d = _cb.GetDuration();
                    if (d > 0) _duration = d;
                }
                // During a drag the icon and duration still update, but the labels and slider keep
                // the user's position.
                if (_userSeeking) return;

                double pos = _cb.GetCurrentPosition();
                CurrentTime.Text = FormatTime(pos);
                // Shows remaining time: a duration of 600 and position of 150 give "07:30".
                DurationTime.Text = _duration > 0 ? FormatTime(_duration - pos) : "00:00";
                // Slider is a percentage: position 150 of 600 gives 25.
                if (_duration > 0)
                    Seek.Value = Math.Clamp(pos / _duration * 100, 0, 100);
            }
            catch { }
        }

        private void UpdatePlayPauseIcon()
        {
            string key = _cb.IsPlaying() ? "IconPause" : "IconPlay";
            // If the resource is missing, the old icon stays.
            if (TryFindResource(key) is Geometry g)
                PlayPauseIcon.Data = g;
        }

        // ---------- نمایش و پنهان‌سازی ----------
        public void ToggleControls()
        {
            if (_controlsVisible) HideControls();
            else ShowControls();
        }

        public void ShowControls()
        {
            _controlsVisible = true;
            ControlsBox.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Visible;
            TitleText.Visibility = Visibility.Visible;
            // Every show restarts the full five-second countdown.
            ResetHideTimer();
        }

        public void HideControls()
        {
            _controlsVisible = false;
            ControlsBox.Visibility = Visibility.Hidden;
            BackButton.Visibility = Visibility.Hidden;
            TitleText.Visibility = Visibility.Hidden;
        }

        private void ResetHideTimer()
        {
            // Stopping first makes Start count the whole interval again rather than continue.
            _hide.Stop();
            _hide.Start();
        }

        /// <summary>
        /// Only clicks on the background itself toggle the controls; clicks that bubble up from
        /// buttons or the slider are ignored.
        /// </summary>
        private void Root_Click(object sender, MouseButtonEventArgs e)
        {
            // فقط وقتی که روی خودِ لایه‌ی مشکی پس‌زمینه کلیک شده باشد
            if (ReferenceEquals(e.OriginalSource, Root) || ReferenceEquals(e.Source, Root))
                ToggleControls();
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            _cb.OnPlayPause();
            // Refreshes the icon at once instead of waiting up to a second for the next tick.
            UpdatePlayPauseIcon();
            ResetHideTimer();
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            _cb.OnSeekForward();
            ResetHideTimer();
        }

        private void Backward_Click(object sender, RoutedEventArgs e)
        {
            _cb.OnSeekBackward();
            ResetHideTimer();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _cb.OnBack();
        }

        private void Enhance_Click(object sender, RoutedEventArgs e)
        {
            // This flag only sets the button's look, and the callback is not told the new state,
            // so the two can drift apart.
            _enhanceEnabled = !_enhanceEnabled;
            EnhanceButton.Opacity = _enhanceEnabled ? 1 : 0.5;
            _cb.OnEnhance();
            ResetHideTimer();
        }

        private void Subtitle_Click(object sender, RoutedEventArgs e)
        {
            // Subtitles start as on, so the first click dims the button.
            _subtitleEnabled = !_subtitleEnabled;
            SubtitleButton.Opacity = _subtitleEnabled ? 1 : 0.5;
            _cb.OnSubtitle();
            ResetHideTimer();
        }

        private void ScreenMode_Click(object sender, RoutedEventArgs e)
        {
            _cb.OnScreenMode();
            ResetHideTimer();
        }

        // ---------- اسلایدر زمان ----------
        private void Seek_DragStarted(object sender, DragStartedEventArgs e)
        {
            _userSeeking = true;
            ResetHideTimer();
        }

        private void Seek_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Slider 40 with duration 300 scrubs to 120 seconds, and with no known duration the
            // drag is dropped but the flag is still cleared.
            if (_duration > 0)
                _cb.OnScrubTo(Seek.Value / 100 * _duration);
            _userSeeking = false;
            ResetHideTimer();
        }

        private void Seek_ClickSeek(object sender, MouseButtonEventArgs e)
        {
            // بعد از درگ هم کلیک رسیده‌ی اسلایدر فایر می‌شود؛ آن ثانیه را حساب نکن
            if (_userSeeking) return;
            // Uses the same percentage-to-seconds conversion as a finished drag.
            if (_duration > 0)
            {
                _cb.OnScrubTo(Seek.Value / 100 * _duration);
                ResetHideTimer();
            }
        }
        // تغییر آیکون حالت نمایش (کشیده / فیت) بعد از هر بار تغییر
        public void SetScreenModeStretched(bool stretched)
        {
            // Falls back to the current icon if the resource is missing.
            string key = stretched ? "IconStretch" : "IconFit";
            if (TryFindResource(key) is Geometry g)
                ScreenModeIcon.Data = g;
        }

        public void StopTimers()
        {
            // Stops polling, so no further calls reach the callback from the timers.
            _update.Stop();
            _hide.Stop();
        }
    }
}
