using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Runs the built ValneNo as its own process, as a calling program does, against the stand-in
// server from stubs/ that the tests start on a free loopback port with a fresh SQLite file.
static class Programs
{
    static readonly Lazy<string> connString = new Lazy<string>(() =>
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Process server = StartServer(port);
        // The shared server lives as long as the test process and is killed when that process
        // exits.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
        string conn = "Server=localhost," + port + ";User Id=sa;Password=x";
        Run(conn, "CREATE TABLE t(id INTEGER, name TEXT, price REAL, ok BIT, at DATETIME, bin BLOB); INSERT INTO t VALUES (1,'a\"b\\',1.5,1,'2026-12-13 10:20:30',x'4142'),(2,'tab\tx',NULL,0,NULL,NULL)", "nonquery");
        return conn;
    });

    public static string Conn => connString.Value;

    static string Built(string project, string dll)
    {
        // Swaps the tests/ValneNo.Tests part of this test's output folder for the project folder,
        // so the other build is found under the same bin path.
        return Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ValneNo.Tests"), project), dll);
    }

    public static Process StartServer(int port)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Built(Path.Combine("stubs", "SqlServerStandIn"), "SqlServerStandIn.dll"));
        info.ArgumentList.Add(port.ToString());
        info.ArgumentList.Add(Path.GetTempFileName());
        Process server = Process.Start(info);
        server.StandardOutput.ReadLine();
        return server;
    }

    public static (string Out, string Err, int Code) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Built("src", "ValneNo.dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        // A culture with a decimal comma, so that numbers must be written in invariant culture.
        info.Environment["LANG"] = "de_DE.UTF-8";
        using (Process p = Process.Start(info))
        {
            // Both streams are drained while the process runs, so a full pipe cannot block it
            // before it exits.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(30000), "ValneNo did not end");
            return (stdout.Result, stderr.Result, p.ExitCode);
        }
    }

    public static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    public static string TempFile(string extension, string content)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllText(path, content);
        return path;
    }
}
