using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

public class JobTests
{
    // Argument tokens: "C" the connection string, "C64" it in Base64, "B:text" text in Base64,
    // "@:text" and "F:text" an @"file" and a .sql file path whose content is text in Base64.
    static string[] Args(string[] tokens)
    {
        // Tokens of no listed form pass unchanged, so a test can mix literal SQL, modes and
        // encoded forms in any order. Each file token writes a new temporary file.
        return tokens.Select(t =>
            t == "C" ? Programs.Conn :
            t == "C64" ? Programs.Base64(Programs.Conn) :
            t.StartsWith("B:") ? Programs.Base64(t.Substring(2)) :
            t.StartsWith("@:") ? "@\"" + Programs.TempFile(".txt", Programs.Base64(t.Substring(2))) + "\"" :
            t.StartsWith("F:") ? Programs.TempFile(".sql", Programs.Base64(t.Substring(2))) :
            t).ToArray();
    }

    static void Check(string[] tokens, string stdout, string stderr, int code)
    {
        var result = Programs.Run(Args(tokens));
        // The three values are compared as one tuple, so stdout and stderr must match exactly,
        // including any trailing newline.
        Assert.Equal((stdout, stderr, code), result);
    }

    [Fact]
    public void QueryPrintsRowsAsJson()
    {
        // Expects the two seeded rows with the quote, backslash and tab escaped. The 1.5 keeps a
        // decimal point despite the German locale that Run sets, the BIT column comes out as true
        // and false, the datetime has seven fraction digits, the blob is in Base64 and NULLs are
        // null.
        Check(new[] { "C", "SELECT * FROM t" },
            "[{\"id\":1,\"name\":\"a\\\"b\\\\\",\"price\":1.5,\"ok\":true,\"at\":\"2026-12-13T10:20:30.0000000\",\"bin\":\"QUI=\"}," +
            "{\"id\":2,\"name\":\"tab\\tx\",\"price\":null,\"ok\":false,\"at\":null,\"bin\":null}]", "", 0);
    }

    /// <summary>
    /// Expected: text pieces of a column named JSON_F52E joined across rows with NULL skipped, a
    /// lone value printed raw, the string columns of a FOR JSON PATH query joined, and [] when no
    /// row comes back.
    /// </summary>
    [Theory]
    [InlineData("SELECT '[{\"a\":' AS JSON_F52E UNION ALL SELECT NULL UNION ALL SELECT '1}]'", "[{\"a\":1}]")]
    [InlineData("SELECT '{\"b\":2}' AS items", "{\"b\":2}")]
    [InlineData("SELECT 1 AS exists_flag", "1")]
    [InlineData("SELECT '[3' AS a, NULL AS b, ',4]' AS c -- FOR JSON PATH", "[3,4]")]
    [InlineData("SELECT '[5]' AS JSON_F52E WHERE 0", "[]")]
    [InlineData("SELECT 'x' AS a WHERE 0 -- FOR JSON PATH", "[]")]
    public void JsonPassesThrough(string sql, string expected)
    {
        Check(new[] { "C", sql, "json" }, expected, "", 0);
    }

    [Fact]
    public void NonQueryPrintsAffectedRows()
    {
        Check(new[] { "C", "CREATE TABLE n(x); INSERT INTO n VALUES (1),(2)", "nonquery" }, "2", "", 0);
    }

    [Theory]
    [InlineData("SELECT count(*) FROM t", "2")]
    [InlineData("SELECT at FROM t", "2026-12-13T10:20:30.0000000")]
    [InlineData("SELECT NULL", "")]
    [InlineData("SELECT 1 WHERE 0", "")]
    public void ScalarPrintsFirstValue(string sql, string expected)
    {
        Check(new[] { "C", sql, "scalar" }, expected, "", 0);
    }

    /// <summary>
    /// Expected among others: two query pieces joined into one query; a byte order mark, a
    /// zero-width space and curly quotes around code turned plain; curly and back quotes inside a
    /// string literal kept.
    /// </summary>
    [Theory]
    [InlineData(new[] { "C64", "B:SELECT 1 AS a" }, "[{\"a\":1}]")]
    [InlineData(new[] { "C", "@:SELECT 1 AS a" }, "[{\"a\":1}]")]
    [InlineData(new[] { "C", "F:SELECT 1 AS a" }, "[{\"a\":1}]")]
    [InlineData(new[] { "scalar", "C", "SELECT 7" }, "7")]
    [InlineData(new[] { "SELECT 1 AS a", "C" }, "[{\"a\":1}]")]
    [InlineData(new[] { "C", "B:SELECT 1 AS a", "B:UNION ALL SELECT 2" }, "[{\"a\":1},{\"a\":2}]")]
    [InlineData(new[] { "C", "\uFEFFSELECT ‘x’ AS “v”\u200B" }, "[{\"v\":\"x\"}]")]
    [InlineData(new[] { "C", "SELECT 'it’s `x`' AS v" }, "[{\"v\":\"it’s `x`\"}]")]
    public void ArgumentForms(string[] tokens, string expected)
    {
        Check(tokens, expected, "", 0);
    }

    [Fact]
    public void ConnectFallsBackToLocalhost()
    {
        // On port 1433 with no port named; the machine name alone does not reach the stand-in.
        Process server = Programs.StartServer(1433);
        try
        {
            var result = Programs.Run("Server=" + Environment.MachineName + ";User Id=sa;Password=x", "SELECT 1 AS a");
            Assert.Equal(("[{\"a\":1}]", "", 0), result);
        }
        finally { server.Kill(); }
    }

    [Theory]
    [InlineData(new[] { "SELECT 1" }, "Usage: ValneNo <connStringBase64> <queryBase64> [mode]\n")]
    [InlineData(new[] { "SELECT 1", "query" }, "Error: Missing connection string or query\n")]
    [InlineData(new[] { "C", "SELECT nope FROM t WHERE name = 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa'" },
        "SQL_ERROR: SQLite Error 1: 'no such column: nope'. (Query: SELECT nope FROM t WHERE name = 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa)\n")]
    [InlineData(new[] { "Server=localhost;Bogus=1", "SELECT 1" }, "SQL_ERROR: Keyword not supported: 'bogus'. (Query: SELECT 1)\n")]
    public void ErrorsEndWithCodeOne(string[] tokens, string stderr)
    {
        Check(tokens, "", stderr, 1);
    }
}
