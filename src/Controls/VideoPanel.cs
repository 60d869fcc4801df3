using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NvrViewer.Services;

namespace NvrViewer.Controls;

/// <summary>
/// Shows the frames of an RtspDecoder. Frames arrive off the UI thread; only the newest waiting
/// one is drawn, into a bitmap that is kept while the size stays the same.
/// </summary>
public class VideoPanel : Grid
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _label = new()
    {
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
        Padding = new Thickness(6, 2, 6, 2),
        Margin = new Thickness(6),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };

    private RtspDecoder? _decoder;
    private WriteableBitmap? _bitmap;
    private VideoFrame? _pending;

    public VideoPanel()
    {
        Children.Add(_image);
        Children.Add(_label);
    }

    /// <summary>The picture on screen; null until the first frame.</summary>
    public ImageSource? Source => _image.Source;

    /// <summary>True once a frame has arrived since Attach.</summary>
    public bool HasSignal { get; private set; }

    public string? StreamLabel
    {
        get => _label.Text;
        set
        {
            _label.Text = value;
            _label.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public void Attach(RtspDecoder decoder)
    {
        Detach();
        _decoder = decoder;
        decoder.FrameDecoded += OnFrameDecoded;
    }

    public void Detach()
    {
        if (_decoder is not null)
            _decoder.FrameDecoded -= OnFrameDecoded;
        _decoder = null;
        _pending = null;
        _bitmap = null;
        _image.Source = null;
        HasSignal = false;
    }

    private void OnFrameDecoded(VideoFrame frame)
    {
        // A draw is queued only when none is waiting; it takes whatever frame is newest by then.
        if (Interlocked.Exchange(ref _pending, frame) is null)
            Dispatcher.BeginInvoke(ShowPendingFrame);
    }

    private void ShowPendingFrame()
    {
        if (Interlocked.Exchange(ref _pending, null) is not { } frame || _decoder is null)
            return;
        if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
        {
            _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Rgb24, null);
            _image.Source = _bitmap;
        }

        _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Width * 3, 0);
        HasSignal = true;
    }
}
