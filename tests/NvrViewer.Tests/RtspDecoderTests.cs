/*
 * Checks the live video path end to end against a recorder started with RTSP streams, which one
 * fixture shares across the class. Each video test connects a MainViewModel, takes a camera's
 * stream address, adds credentials with RtspDecoder.WithCredentials and starts a decoder. It then
 * watches the decoder's StatusChanged and FrameDecoded events. Other tests cover an address with
 * no listener and how the credentials are escaped.
 */
using System.Collections.Concurrent;
using NvrViewer.Models;
using NvrViewer.Services;
using NvrViewer.ViewModels;
using RecorderStub;

namespace NvrViewer.Tests;

/// <summary>The recorder stand-in with its RTSP streams, shared by the live video tests.</summary>
public sealed class StreamingRecorder : IDisposable
{
    /// <summary>
    /// The extra argument is appended after the port, user, password and camera count that
    /// StartRecorder always passes.
    /// </summary>
    public Recorder Recorder { get; } = TestEnvironment.StartRecorder("--rtsp");

    public void Dispose() => Recorder.Dispose();
}

/// <summary>Live video through RtspDecoder, made the way MainWindow and the mosaic make it.</summary>
public class RtspDecoderTests : IClassFixture<StreamingRecorder>
{
    /// <summary>
    /// Every wait is bounded, so a decoder that never answers fails the test instead of hanging the
    /// run.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
    private readonly StreamingRecorder _streaming;

    public RtspDecoderTests(StreamingRecorder streaming)
    {
        _streaming = streaming;
        // xUnit builds a new instance for each test, so the saved recorder list is emptied before
        // every test.
        TestEnvironment.ClearStore();
    }

    [Fact]
    public async Task BothStreamsOfACameraGiveFramesOfTheirSizeAndReportLive()
    {
        var vm = new MainViewModel();
        await vm.ConnectAsync(TestEnvironment.DeviceFor(_streaming.Recorder));
        NvrDevice device = vm.ConnectedDevice!;
        CameraProfile camera = vm.Cameras[1];

        // Index 0 is the main stream and 1 the sub stream; each gets its own decoder, disposed at
        // the end of the pass.
        for (int index = 0; index <= 1; index++)
        {
            using var decoder = new RtspDecoder();
            var statuses = new ConcurrentQueue<string>();
            // Continuations run asynchronously, so TrySetResult does not resume the test on the
            // decoder's event thread.
            var firstFrame = new TaskCompletionSource<VideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            int frames = 0;
            decoder.StatusChanged += statuses.Enqueue;
            decoder.FrameDecoded += frame =>
            {
                Interlocked.Increment(ref frames);
                firstFrame.TrySetResult(frame);
            };

            decoder.Start(RtspDecoder.WithCredentials(camera.StreamUri(index)!, device.User, device.Password));
            VideoFrame frame = await firstFrame.Task.WaitAsync(Patience);

            var (width, height) = Recorder.StreamSizes[index];
            // Frames are three bytes per pixel, so a 640×360 stream must give 691,200 bytes.
            Assert.Equal((width, height, width * height * 3), (frame.Width, frame.Height, frame.Pixels.Length));
            Assert.Contains("", statuses);

            // Disposing ends ffmpeg: the frames stop.
            decoder.Dispose();
            // The first wait lets frames already in flight arrive; the count must then stay
            // unchanged over the next second.
            await Task.Delay(500);
            int afterDispose = Volatile.Read(ref frames);
            await Task.Delay(1000);
            Assert.Equal(afterDispose, Volatile.Read(ref frames));
        }
    }

    [Fact]
    public async Task AUriWhereNothingListensReportsWhyAndGivesNoFrame()
    {
        using var decoder = new RtspDecoder();
        var status = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        int frames = 0;
        decoder.StatusChanged += message => status.TrySetResult(message);
        decoder.FrameDecoded += _ => Interlocked.Increment(ref frames);

        // Nothing listens on port 1 of the loopback, so the connection fails; the message must
        // explain why without showing the password.
        decoder.Start(RtspDecoder.WithCredentials(new Uri("rtsp://127.0.0.1:1/Streaming/Channels/101"), "admin", "secret"));

        string message = await status.Task.WaitAsync(Patience);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.DoesNotContain("secret", message);
        Assert.Equal(0, frames);
    }

    [Fact]
    public void CredentialsAreEscapedIntoTheUri()
    {
        var uri = new Uri("rtsp://nvr.lan:554/Streaming/Channels/101");

        Uri withCredentials = RtspDecoder.WithCredentials(uri, "ad min", "p@ss:w/rd%");
        // Each reserved character is percent-escaped: the space becomes %20, @ becomes %40, :
        // becomes %3A, / becomes %2F and % becomes %25.
        Assert.Equal("ad%20min:p%40ss%3Aw%2Frd%25", withCredentials.UserInfo);
        Assert.Equal(uri.PathAndQuery, withCredentials.PathAndQuery);
        // With an empty user, the very same Uri instance comes back unchanged.
        Assert.Same(uri, RtspDecoder.WithCredentials(uri, "", "ignored"));
    }
}
