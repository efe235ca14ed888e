/*
 * Drives the built UpdateClient end to end against a Printer from PrinterStub and judges it by its
 * exit code, the requests the Printer logged and the files it received. Each test copies the
 * client into a new temp folder with NewFolder and builds firmware files there with
 * LayOutFirmware. It then starts a Printer on its own stubDir around a call to Run and reads the
 * log back through Requests. The success case also checks session.json and the uploaded bytes
 * against the local files. The failure cases expect exit code 255 and, where a Printer runs, no
 * request past the status check.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using PrinterStub;
using Xunit;

namespace UpdateClient.Tests;

// Each test runs the built UpdateClient.exe under mono from a fresh folder, as a user would. The
// tests share port 8080, and xunit runs the tests of one class one after another.
public class UpdateClientTests
{
    const string Ri2000 = "Ralvirix Ri-2000";
    const string Ri1000 = "Ralvirix Ri-1000";

    /// <summary>
    /// Walks five folders up from the test output folder before entering src, so the test project's
    /// output depth must stay as it is for the client to be found.
    /// </summary>
    static readonly string ClientDir = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "bin", "Debug", "net48"));

    /// <summary>
    /// xunit builds a new class instance for each test, so each test gets its own empty received
    /// folder and reads only its own requests.log.
    /// </summary>
    readonly string stubDir = Path.Combine(Directory.CreateTempSubdirectory("printerstub-").FullName, "received");

    static string NewFolder()
    {
        string dir = Directory.CreateTempSubdirectory("updateclient-").FullName;
        // Only these two files are copied, so a new runtime dependency of the client must be added
        // here or the client fails to start in the new folder.
        foreach (string name in new[] { "UpdateClient.exe", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(ClientDir, name), Path.Combine(dir, name));
        return dir;
    }

    // Lays out the four firmware files under <dir>/FW_<modelFolder>_1.0, each with its own content,
    // and returns their paths by the slot they are uploaded to.
    static Dictionary<string, string> LayOutFirmware(string dir, string modelFolder)
    {
        string model = Path.Combine(dir, "FW_" + modelFolder + "_1.0");
        Directory.CreateDirectory(Path.Combine(model, "CTL_v2"));
        var files = new Dictionary<string, string>
        {
            ["engine1.ctl"] = Path.Combine(model, "CTL_v2", "engine_1st_encrypted.ctl"),
            ["engine2.ctl"] = Path.Combine(model, "CTL_v2", "engine_2nd_encrypted.ctl"),
            ["gib.apk"] = Path.Combine(model, "gib_v2.apk"),
            ["scb.bin"] = Path.Combine(model, "scb_v2.bin"),
        };
        // size is lowered before each write, so the files get 7800, 6600, 5400 and 4200 random
        // bytes in turn; distinct sizes and contents make a file sent under the wrong slot fail
        // the Size, Hash or content check.
        int size = 9000;
        foreach (string path in files.Values) File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size -= 1200));
        return files;
    }

    static int Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
        // ArgumentList hands each argument over separately, so no quoting is needed; mono gets the
        // exe path as its first argument.
        start.ArgumentList.Add(Path.Combine(dir, "UpdateClient.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        if (!process.WaitForExit(60_000))
        {
            process.Kill();
            // Assert.Fail throws, so ExitCode is never read from a killed process.
            Assert.Fail("UpdateClient did not exit within 60 s");
        }
        return process.ExitCode;
    }

    string[] Requests()
    {
        string log = Path.Combine(stubDir, "requests.log");
        // With no log the Printer never answered a request, which counts as an empty list.
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    [Theory]
    [InlineData("WRIES", "Ri2000_updater", Ri2000)]
    [InlineData("RIES", "Ri1000_updater", Ri1000)]
    public void UpdatesThePrinter(string model, string modelFolder, string server)
    {
        string dir = NewFolder();
        Dictionary<string, string> files = LayOutFirmware(dir, modelFolder);
        // Leaving the using block runs Dispose, which waits for the serving loop to end and frees
        // port 8080 for the next test. Each request is logged before its response is closed, so
        // the log is complete when the assertions run.
        using (new Printer(server, stubDir))
            Assert.Equal(0, Run(dir, "127.0.0.1", "/m", model));

        Assert.Equal(new[]
        {
            "GET /status.json", "POST /update/session",
            "POST /update/firmwares/engine1.ctl", "POST /update/firmwares/engine2.ctl",
            "POST /update/firmwares/gib.apk", "POST /update/firmwares/scb.bin",
            "DELETE /update/session",
        }, Requests());
        // Each file is announced under the slot name it is uploaded to.
        using JsonDocument session = JsonDocument.Parse(File.ReadAllText(Path.Combine(stubDir, "session.json")));
        // Also fixes the order of the slots in session.json, not only their names.
        Assert.Equal(new[] { "engine1.ctl", "engine2.ctl", "gib.apk", "scb.bin" },
            session.RootElement.EnumerateObject().Select(slot => slot.Name));
        foreach ((string slot, string path) in files)
        {
            byte[] content = File.ReadAllBytes(path);
            JsonElement announced = session.RootElement.GetProperty(slot);
            Assert.Equal(content.Length, announced.GetProperty("Size").GetInt64());
            // The hash is compared as lowercase hex of SHA-256 over the whole file.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(content)), announced.GetProperty("Hash").GetString());
            // The Printer saved each upload under its slot name, taken from the path after
            // /update/firmwares/.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(stubDir, slot)));
        }
    }

    [Theory]
    [InlineData("127.0.0.1 /m")]
    [InlineData("127.0.0.1 /M WRIES")]
    [InlineData("127.0.0.1 /m wries")]
    public void MalformedCommandLineExitsBeforeAnyRequest(string line)
    {
        string dir = NewFolder();
        LayOutFirmware(dir, "Ri2000_updater");
        using (new Printer(Ri2000, stubDir))
            Assert.Equal(255, Run(dir, line.Split(' ')));
        Assert.Empty(Requests());
    }

    [Fact]
    public void WrongPrinterModelOpensNoSession()
    {
        string dir = NewFolder();
        LayOutFirmware(dir, "Ri2000_updater");
        // The Printer reports the Ri-1000 Server value while the client is asked for WRIES, so the
        // client stops after the status check.
        using (new Printer(Ri1000, stubDir))
            Assert.Equal(255, Run(dir, "127.0.0.1", "/m", "WRIES"));
        Assert.Equal(new[] { "GET /status.json" }, Requests());
    }

    [Fact]
    public void MissingFirmwareFileOpensNoSession()
    {
        string dir = NewFolder();
        // With gib.apk gone, the client must fail after the status check and before it posts a
        // session.
        File.Delete(LayOutFirmware(dir, "Ri2000_updater")["gib.apk"]);
        using (new Printer(Ri2000, stubDir))
            Assert.Equal(255, Run(dir, "127.0.0.1", "/m", "WRIES"));
        Assert.Equal(new[] { "GET /status.json" }, Requests());
    }

    [Fact]
    public void UnreachablePrinterExitsWithMinusOne()
    {
        string dir = NewFolder();
        LayOutFirmware(dir, "Ri2000_updater");
        // No Printer is started here, so nothing listens on port 8080. The test expects 255
        // because -1 is reported as 255 where an exit status keeps only its low eight bits.
        Assert.Equal(255, Run(dir, "127.0.0.1", "/m", "WRIES"));
    }
}
