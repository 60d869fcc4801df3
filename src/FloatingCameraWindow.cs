/*
 * Shows one camera in its own window with a private decoder. The constructor builds the stream
 * address, adds the device credentials, routes decoder status messages into the title, attaches
 * the video view and starts decoding. Closing detaches the view and disposes the decoder.
 */
using System.Windows;
using NvrViewer.Models;
using NvrViewer.Resources;
using NvrViewer.Services;

namespace NvrViewer
{
    /// <summary>
    /// Ventana flotante con una sola cámara: pensada para dejarla en segundo plano (p.ej. en otro
    /// monitor) mientras se trabaja. Usa su propia conexión RTSP, independiente de la cuadrícula.
    /// </summary>
    public partial class FloatingCameraWindow : Window
    {
        private readonly RtspDecoder _decoder = new RtspDecoder();
        private bool _closed;

        public FloatingCameraWindow(CameraProfile camera, NvrDevice device, int streamIndex)
        {
            InitializeComponent();
            Title = camera.DisplayName;
            SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkTitleBar(this);

            // Registered before the missing-URI early return, so the decoder is disposed on close
            // either way.
            Closed += (_, _) =>
            {
                _closed = true;
                Video.Detach();
                _decoder.Dispose();
            };

            var uri = camera.StreamUri(streamIndex);
            if (uri is null)
            {
                Title = string.Format(Strings.Live_NoStreamUri, camera.DisplayName);
                return;
            }

            var authUri = RtspDecoder.WithCredentials(uri, device.User, device.Password);
            // Messages are queued onto the window's dispatcher and may run after closing, hence
            // the _closed check; an empty message restores the bare name.
            _decoder.StatusChanged += message => Dispatcher.BeginInvoke(() =>
            {
                if (_closed) return;
                Title = string.IsNullOrEmpty(message) ? camera.DisplayName : $"{camera.DisplayName} — {message}";
            });
            // Index 1 on a camera without a substream still shows the principal label.
            Video.StreamLabel = streamIndex == 1 && camera.HasSubStream
                ? Strings.Live_StreamSecondary : Strings.Live_StreamPrincipal;
            Video.Attach(_decoder);
            _decoder.Start(authUri);
        }

        private void OnZoomResetClick(object sender, RoutedEventArgs e) => VideoZoom.Reset();
    }
}
