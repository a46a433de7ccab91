/*
 * Covers the licensing and startup helpers against real files and loopback sockets. LicenseManager
 * reads a first-run date and a stored key from its folder and derives a state (Trial,
 * TrialExpired, InvalidKey) plus whether sending is allowed; ActivationLink picks a key out of
 * command-line arguments; SingleInstance lets a second copy on the same folder hand a message to
 * the first; UpdateChecker compares a served version feed with ProductInfo.Version. Tests that
 * write files derive from TempFolderTest, so each one starts from an empty folder.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Courier.Licensing;
using Courier.Services;
using Xunit;

namespace Courier.Tests;

/// <summary>A data folder of its own for each test, removed afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test and disposes it afterwards, so no folder is
    /// shared between tests.
    /// </summary>
    private readonly TempDir _dir = new();

    protected string Dir => _dir.Path;

    public void Dispose() => _dir.Dispose();
}

public class LicenseManagerTests : TempFolderTest
{
    [Fact]
    public void FreshFolderIsInTrialAndMaySend()
    {
        // The data subfolder doesn't exist yet, and the manager still reports a running trial.
        var status = new LicenseManager(Path.Combine(Dir, "data")).Status;

        Assert.Equal(LicenseState.Trial, status.State);
        Assert.True(status.CanSend);
    }

    [Fact]
    public void TrialEndsAfterTrialDays()
    {
        // A first run exactly TrialDays days ago already counts as expired; with a TrialDays of
        // 14, a date 14 days back gives TrialExpired. The date is written in invariant yyyy-MM-dd
        // form, so the machine's culture can't change the text.
        var firstRun = DateOnly.FromDateTime(DateTime.Now).AddDays(-ProductInfo.TrialDays);
        File.WriteAllText(Path.Combine(Dir, "firstrun.txt"), firstRun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        var status = new LicenseManager(Dir).Status;

        Assert.Equal(LicenseState.TrialExpired, status.State);
        Assert.False(status.CanSend);
        Assert.Contains(ProductInfo.PurchaseUrl, status.Detail);
    }

    [Fact]
    public void UnreadableFirstRunFileDoesNotRestartTheTrial()
    {
        // An unparseable date is treated as expired rather than as a fresh start, and the file is
        // not rewritten with today's date.
        File.WriteAllText(Path.Combine(Dir, "firstrun.txt"), "garbage");

        Assert.False(new LicenseManager(Dir).Status.CanSend);
        Assert.Equal("garbage", File.ReadAllText(Path.Combine(Dir, "firstrun.txt")));
    }

    [Theory]
    [InlineData("not a key")]
    [InlineData("aGVsbG8=.c2lnbmF0dXJl")]
    public void MalformedKeyIsRefused(string key)
    {
        // One input has no dot-separated parts; the other has the data.signature shape but does
        // not hold a valid license.
        var license = new LicenseManager(Dir);

        Assert.Throws<LicenseException>(() => license.Activate(key));
        // A refused activation leaves no license info behind.
        Assert.Null(license.Status.Info);
    }

    [Fact]
    public void KeySignedByAnotherKeyIsRefused()
    {
        var license = new LicenseManager(Dir);

        // The key has the right layout and a valid signature from an untrusted key, so the refusal
        // shows that the signature is checked against the trusted key and not only the format.
        Assert.Throws<LicenseException>(() => license.Activate(ForeignKey()));
        Assert.Null(license.Status.Info);
        Assert.Equal(LicenseState.Trial, license.Status.State);
    }

    [Fact]
    public void StoredKeyThatDoesNotVerifyIsReportedAndCanBeRemoved()
    {
        // Writing license.key directly stands for a stored key that fails verification when the
        // manager starts.
        File.WriteAllText(Path.Combine(Dir, "license.key"), ForeignKey());
        var license = new LicenseManager(Dir);

        var status = license.Status;
        Assert.Equal(LicenseState.InvalidKey, status.State);
        // The payload of an unverified key is still read, so the name can be shown; CanSend stays
        // true in this otherwise fresh folder.
        Assert.Equal("Ada Lovelace", status.Info?.LicensedTo);
        Assert.True(status.CanSend);

        // Deactivate removes the stored key, and the state falls back to Trial.
        license.Deactivate();
        Assert.Null(license.Status.Info);
        Assert.Equal(LicenseState.Trial, license.Status.State);
    }

    /// <summary>A key in the product's layout, signed with a throwaway key the product doesn't trust.</summary>
    private static string ForeignKey()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = Encoding.UTF8.GetBytes("""{"name":"Ada Lovelace","email":"ada@example.com","issued":"2025-01-31"}""");
        // The layout is the base64 JSON payload, a dot, then a base64 signature over the same
        // payload bytes.
        return Convert.ToBase64String(data) + "." + Convert.ToBase64String(foreign.SignData(data, HashAlgorithmName.SHA256));
    }
}

public class ActivationLinkTests
{
    [Fact]
    public void FindsKeyInLinkAmongOtherArguments()
    {
        // The scheme is matched regardless of case, percent-escapes are decoded back to + and =,
        // the trailing slash is dropped, and the other arguments are ignored.
        var key = ActivationLink.FindKey(["--flag", "C:\\file.json", "SYTAZO://activate/ab%2Bc.de%3D%3D/"]);

        Assert.Equal("ab+c.de==", key);
    }

    [Fact]
    public void GivesNullWithoutLink()
    {
        // An activate path under any other scheme doesn't count as a link.
        Assert.Null(ActivationLink.FindKey(["C:\\file.json", "https://example.com/activate/abc"]));
    }
}

public class SingleInstanceTests : TempFolderTest
{
    [Fact]
    public void SecondCopyOnSameFolderReachesTheFirst()
    {
        // Kept synchronous: the mutex belongs to the thread that created it and must be released there.
        using var first = new SingleInstance(Dir);
        // The callback runs on another thread, so the test waits on this event with a timeout
        // instead of reading message right away.
        using var received = new ManualResetEventSlim();
        string? message = null;
        // Listening starts before the second instance exists, so Send has someone to deliver to.
        first.Listen(m => { message = m; received.Set(); });
        using var second = new SingleInstance(Dir);

        Assert.True(first.IsFirst);
        Assert.False(second.IsFirst);
        // Send reports true once the message has been handed to the first instance.
        Assert.True(second.Send("activate:abc"));
        Assert.True(received.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("activate:abc", message);
    }

    [Fact]
    public void CopyOnAnotherFolderIsFirst()
    {
        using var first = new SingleInstance(Dir);
        // Instances are keyed by folder, so a nested path is separate even while the first
        // instance is held.
        using var other = new SingleInstance(Path.Combine(Dir, "other"));

        Assert.True(other.IsFirst);
    }
}

public class UpdateCheckerTests
{
    [Fact]
    public async Task NewerVersionIsReported()
    {
        // One minor version above the current build, taken from ProductInfo.Version so the test
        // doesn't depend on a fixed number.
        var newer = new Version(ProductInfo.Version.Major, ProductInfo.Version.Minor + 1, 0);

        var update = await CheckAgainst($$"""{"version": "{{newer}}", "url": "https://example.com/download"}""");

        Assert.Equal(newer, update?.Version);
        Assert.Equal("https://example.com/download", update?.Url);
    }

    [Fact]
    public async Task SameVersionIsNotReported()
    {
        // An equal version gives null: only a strictly newer version is reported.
        Assert.Null(await CheckAgainst($$"""{"version": "{{ProductInfo.VersionText}}", "url": "https://example.com/download"}"""));
    }

    /// <summary>Serves the feed once from a loopback port and checks it.</summary>
    private static async Task<UpdateInfo?> CheckAgainst(string feed)
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint after
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // A one-shot HTTP server: it reads lines up to the blank one that ends the request
            // headers, then writes a fixed 200 with Content-Length and Connection: close, so the
            // client can read the body without chunking.
            var serve = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var body = Encoding.UTF8.GetBytes(feed);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            });
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var update = await UpdateChecker.CheckAsync($"http://127.0.0.1:{port}/latest.json");
            // Awaiting the server task surfaces any exception it hit while serving.
            await serve;
            return update;
        }
        finally
        {
            // Stopping in finally frees the port even when the check throws.
            listener.Stop();
        }
    }
}
