using System.Diagnostics;
using Xunit;

namespace UpdateClient.Tests;

// Each test runs the built UpdateClient.exe under mono from a fresh folder, as a user would.
public class UpdateClientTests
{
    static readonly string ClientDir = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "bin", "Debug", "net48"));

    static string NewFolder()
    {
        string dir = Directory.CreateTempSubdirectory("updateclient-").FullName;
        foreach (string name in new[] { "UpdateClient.exe", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(ClientDir, name), Path.Combine(dir, name));
        return dir;
    }

    static int Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(dir, "UpdateClient.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        if (!process.WaitForExit(60_000))
        {
            process.Kill();
            Assert.Fail("UpdateClient did not exit within 60 s");
        }
        return process.ExitCode;
    }

    [Theory]
    [InlineData("127.0.0.1 /m")]
    [InlineData("127.0.0.1 /M WRIES")]
    [InlineData("127.0.0.1 /m wries")]
    public void MalformedCommandLineExitsWithMinusOne(string line)
    {
        Assert.Equal(255, Run(NewFolder(), line.Split(' ')));
    }
}
