using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Courier.Licensing;

/// <summary>
/// Keeps one running copy per data folder: later copies hand their message (such as an
/// activation key from a link) to the first one and exit. The mutex and pipe names come from the
/// folder, so a copy with another SYTAZO_DATA_DIR runs beside it.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private bool _owned;

    public bool IsFirst { get; }

    public SingleInstance(string dataDir)
    {
        // Lower-cased so the same folder spelled differently on Windows gives the same name; kept
        // short because on Linux the pipe becomes a socket path with a length limit.
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)).ToLowerInvariant();
        string name = "SytaZo-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..32];
        _pipeName = name;
        // createdNew is false whenever the mutex already exists, even in this same process.
        _mutex = new Mutex(true, name, out bool createdNew);
        IsFirst = _owned = createdNew;
    }

    /// <summary>
    /// False when the first copy can't be reached within two seconds, for example while it is
    /// still starting or hung, so the caller can tell the user instead.
    /// </summary>
    public bool Send(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            pipe.Write(Encoding.UTF8.GetBytes(message + "\n"));
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Calls onMessage on a background thread with one line per connection, until Dispose. A
    /// client that drops mid-message is skipped and listening goes on.
    /// </summary>
    public void Listen(Action<string> onMessage)
    {
        var ct = _stop.Token;
        // The first pipe exists before this returns, so a copy started right after can reach it
        // even while the thread pool is slow to run the loop.
        var next = NewServer();
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var pipe = next;
                    try
                    {
                        await pipe.WaitForConnectionAsync(ct);
                        // The next instance exists before this one closes: on Linux, closing the
                        // last one drops any copy that connects meanwhile, after its Send succeeded.
                        next = NewServer();
                        using var reader = new StreamReader(pipe, Encoding.UTF8);
                        if (await reader.ReadLineAsync(ct) is { } line) onMessage(line);
                    }
                    catch (IOException) { }
                    finally { await pipe.DisposeAsync(); }
                    if (next == pipe) next = NewServer();
                }
            }
            catch (OperationCanceledException) { }
            finally { await next.DisposeAsync(); }
        });
    }

    private NamedPipeServerStream NewServer() =>
        new(_pipeName, PipeDirection.In, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    public void Dispose()
    {
        _stop.Cancel();
        // Released only by the copy that owns it, and only once; the mutex belongs to the thread
        // that created it, which for the app is the UI thread both times.
        if (_owned) _mutex.ReleaseMutex();
        _owned = false;
        _mutex.Dispose();
    }
}
