using System.Windows;

namespace RexMovizWin;

/// <summary>
/// پنجرهٔ شروع: آدرس و عنوان ویدیو را می‌گیرد و پخش‌گر را باز می‌کند.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Each click opens a separate, non-modal player while this window stays open.
        new PlayerWindow(UrlBox.Text, TitleBox.Text).Show();
    }
}
