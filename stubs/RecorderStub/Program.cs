// Plain stand-in for the network video recorder (a device, not rebuilt here): see Recorder.cs.
using RecorderStub;

using var recorder = Recorder.Start(args);
Console.WriteLine($"Recorder stand-in on http://127.0.0.1:{recorder.Port}/ (ONVIF {(recorder.IsapiOnly ? "off" : "on")}, ISAPI on). Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => recorder.Dispose();
stop.Wait();
