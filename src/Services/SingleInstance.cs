namespace NvrViewer.Services;

/// <summary>
/// One copy of the app at a time: the first holds a named mutex, and a second one asks it, with a
/// registered window message, to show itself.
/// </summary>
public static class SingleInstance
{
    private const nint HwndBroadcast = 0xFFFF;
    private const int AsfwAny = -1;
    private static readonly int ShowMessage = NativeMethods.RegisterWindowMessage("NvrViewer.ShowWindow");
    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        var mutex = new Mutex(true, "NvrViewer.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }

        _mutex = mutex;
        return true;
    }

    /// <summary>Lets the first copy take the foreground, then asks it to show itself.</summary>
    public static void SignalExisting()
    {
        NativeMethods.AllowSetForegroundWindow(AsfwAny);
        NativeMethods.PostMessage(HwndBroadcast, ShowMessage, 0, 0);
    }

    public static bool IsShowRequest(int msg) => msg == ShowMessage;

    /// <summary>Lets another copy start; more calls do nothing.</summary>
    public static void Release()
    {
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
    }
}
