/*
 * Two slow runs are timed. A recursive query that never ends must fail with a timeout error after
 * 14 to 19 seconds. A query read from a FIFO that nothing writes, so opening it blocks, must be
 * stopped by ValneNo's watchdog after 20 to 22 seconds.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// Each class runs beside the others, so the two slow jobs share no wait.
public class CommandTimeoutTests
{
    [Fact]
    public void LongQueryEndsInTimeoutError()
    {
        var watch = Stopwatch.StartNew();
        var result = Programs.Run(Programs.Conn, "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x+1 FROM c) SELECT count(*) FROM c");
        Assert.InRange(watch.Elapsed.TotalSeconds, 14, 19);
        Assert.StartsWith("SQL_ERROR: Timeout expired.", result.Err);
        Assert.Equal(("", 1), (result.Out, result.Code));
    }
}

public class WatchdogTests
{
    [Fact]
    public void WatchdogEndsBlockedRun()
    {
        string fifo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process.Start("mkfifo", fifo).WaitForExit();
        var watch = Stopwatch.StartNew();
        var result = Programs.Run(Programs.Conn, "@" + fifo);
        Assert.InRange(watch.Elapsed.TotalSeconds, 20, 22);
        Assert.Equal(("", "Error: ValneNo watchdog hard timeout (20s)\n", 1), result);
    }
}
