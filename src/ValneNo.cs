using System;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Collections.Generic;

class ValneNo
{
    static int Main(string[] args)
    {
        // Watchdog: kill the process after 20s so a hung SQL call cannot
        // block the caller indefinitely.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            // The delay runs from process start, so connection retries, the 15-second command
            // timeout and output must all finish within 20 seconds.
            System.Threading.Thread.Sleep(20000);
            Console.Error.WriteLine("Error: ValneNo watchdog hard timeout (20s)");
            // Environment.Exit ends the whole process even while the main thread is blocked in a
            // SQL call; the exit code is 1, the same as other failures.
            Environment.Exit(1);
        });

        if (args == null || args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ValneNo <connStringBase64> <queryBase64> [mode]");
            return 1;
        }

        // Mode Parsing: Find a known mode keyword anywhere in the arguments
        string mode = "query";
        int modeIndex = -1;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].Trim();
            if (a.Equals("query", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("json", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("nonquery", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("batch", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("scalar", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("execute", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("raw", StringComparison.OrdinalIgnoreCase))
            {
                mode = a.ToLowerInvariant();
                modeIndex = i;
                // Only the first matching keyword is used as the mode; a later one stays in the
                // arguments and becomes part of the query text.
                break;
            }
        }

        // Robust Argument Parsing: Find which one is the connection string and which is the query
        var processedArgs = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // The mode keyword is taken out before decoding so it is never mistaken for the query
            // or joined into it.
            if (i == modeIndex) continue;
            processedArgs.Add(DecodeArg(args[i]));
        }

        string connString = "";
        string sql = "";

        // 1. Identify connection string (look for known keywords)
        int connIndex = -1;
        for (int i = 0; i < processedArgs.Count; i++)
        {
            string p = processedArgs[i];
            // The test is a substring match anywhere, so a query that contains "Server=" in its
            // text can be chosen as the connection string if it comes first.
            if (p.IndexOf("Server=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("Integrated Security=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.IndexOf("User Id=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                connString = p;
                connIndex = i;
                break;
            }
        }

        // 2. Identify query: the remaining argument(s) joined by newlines
        if (connIndex >= 0)
        {
            for (int i = 0; i < processedArgs.Count; i++)
            {
                if (i != connIndex)
                {
                    // Every remaining argument is joined with newlines, so a query split across
                    // several arguments is rebuilt in order.
                    if (string.IsNullOrEmpty(sql)) sql = processedArgs[i];
                    else sql += "\n" + processedArgs[i];
                }
            }
        }
        else if (processedArgs.Count >= 2)
        {
            // If no known keywords found, fall back to: args[0] is connString, args[1] is sql
            connString = processedArgs[0];
            // Without a recognised keyword the first two arguments are used as given and any
            // further ones are ignored.
            sql = processedArgs[1];
        }
        else if (processedArgs.Count == 1)
        {
            // Only one argument remaining: treat it as SQL
            sql = processedArgs[0];
        }

        sql = CleanSqlText(sql);
        // A second decoding pass covers a query that was still Base64 after DecodeArg, for example
        // a file whose content was itself encoded.
        sql = EnsureDecodedSql(sql);

        // A single leftover argument yields SQL but no connection string, which ends here with
        // exit code 1.
        if (string.IsNullOrEmpty(connString) || string.IsNullOrEmpty(sql))
        {
            Console.Error.WriteLine("Error: Missing connection string or query");
            return 1;
        }

        try
        {
            using (SqlConnection conn = OpenConnectionWithFallback(connString))
            {
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Tight per-command timeout; the watchdog catches anything that
                    // exceeds 20s total.
                    cmd.CommandTimeout = 15;
                    cmd.CommandText = sql;

                if (mode.Equals("nonquery", StringComparison.OrdinalIgnoreCase) || mode.Equals("batch", StringComparison.OrdinalIgnoreCase))
                {
                        // For multi-statement batches ExecuteNonQuery returns a combined count of
                        // affected rows, and -1 when no statements affect rows.
                        int affected = cmd.ExecuteNonQuery();
                        // Direct write to stdout without UTF-8 preamble for nonQuery
                        Console.Out.Write(affected.ToString());
                        return 0;
                    }

                    if (mode.Equals("scalar", StringComparison.OrdinalIgnoreCase))
                    {
                        object result = cmd.ExecuteScalar();
                        // A null result means no rows; a database NULL comes back as DBNull, whose
                        // text is empty too, so both print nothing.
                        Console.Out.Write(result != null ? FormatValue(result) : "");
                        return 0;
                    }

                    // Execute Reader (Raw SQL or JSON)
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        StringBuilder sb = new StringBuilder();
                        bool isJson = false;

                        // Handle FOR JSON single-column result set
                        if (reader.FieldCount == 1 && (reader.GetName(0).StartsWith("JSON_") || reader.GetName(0).Contains("item") || reader.GetName(0).Contains("exists_flag")))
                        {
                            while (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    // SQL Server splits long FOR JSON output over several rows, so
                                    // the pieces are joined with no separator to rebuild the
                                    // document.
                                    sb.Append(reader.GetValue(0).ToString());
                                }
                            }
                            isJson = true;
                        }
                        // Concatenate raw output if SQL has FOR JSON
                        else if (sql.IndexOf("FOR JSON", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (!reader.IsDBNull(i))
                                    {
                                        sb.Append(reader.GetValue(i).ToString());
                                    }
                                }
                            }
                            isJson = true;
                        }
                        else
                        {
                            // Serialize to simple JSON manually to avoid dependencies,
                            // but handle System.Int32, System.Int64, etc cleanly.
                            sb.Append("[");
                            bool firstRow = true;
                            while (reader.Read())
                            {
                                if (!firstRow) sb.Append(",");
                                firstRow = false;

                                sb.Append("{");
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (i > 0) sb.Append(",");
                                    string name = reader.GetName(i);
                                    sb.Append("\"").Append(EscapeJson(name)).Append("\":");

                                    if (reader.IsDBNull(i))
                                    {
                                        sb.Append("null");
                                    }
                                    else
                                    {
                                        object val = reader.GetValue(i);
                                        if (val is bool)
                                        {
                                            sb.Append((bool)val ? "true" : "false");
                                        }
                                        else if (val is int || val is long || val is short || val is byte || val is decimal || val is double || val is float)
                                        {
                                            // Invariant culture keeps '.' as the decimal separator
                                            // so numbers stay valid JSON whatever the machine
                                            // locale.
                                            sb.Append(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture));
                                        }
                                        else
                                        {
                                            // Every other type, including dates, GUIDs and byte
                                            // arrays, is written as text in quotes.
                                            sb.Append("\"").Append(EscapeJson(FormatValue(val))).Append("\"");
                                        }
                                    }
                                }
                                sb.Append("}");
                            }
                            sb.Append("]");
                            isJson = true;
                        }

                        string resultText = sb.ToString();
                        if (string.IsNullOrEmpty(resultText))
                        {
                            // An empty FOR JSON result gives no rows, so "[]" is printed so the
                            // caller always receives parseable JSON.
                            resultText = isJson ? "[]" : "";
                        }

                        // Direct write without UTF-8 preamble for query
                        Console.Out.Write(resultText);
                        return 0;
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            string msg = ex.Message;
            // Only the first 100 characters of the query are added to the error so the stderr
            // message stays short.
            string qSuffix = string.IsNullOrEmpty(sql) ? "" : " (Query: " + (sql.Length > 100 ? sql.Substring(0, 100) : sql) + ")";
            Console.Error.WriteLine("SQL_ERROR: " + msg + qSuffix);
            return 1;
        }
        catch (Exception ex)
        {
            string msg = ex.Message;
            if (ex.InnerException != null)
            {
                msg += " -> " + ex.InnerException.Message;
            }
            string qSuffix = string.IsNullOrEmpty(sql) ? "" : " (Query: " + (sql.Length > 100 ? sql.Substring(0, 100) : sql) + ")";
            Console.Error.WriteLine("SQL_ERROR: " + msg + qSuffix);
            return 1;
        }
    }

    private static string CleanSqlText(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return "";
        // Byte-order marks, zero-width characters and NULs from pasted or file-sourced text are
        // removed only at the ends, not inside the statement.
        sql = sql.Trim('\uFEFF', '\u200B', '\u200C', '\u200D', '\0', ' ', '\r', '\n', '\t');
        // Typographic quotes and backticks become plain quotes outside '...' string literals; inside
        // one they are kept as data.
        sql = System.Text.RegularExpressions.Regex.Replace(sql, "'[^']*'|[‘’“”`]", m => m.Value.Length > 1 ? m.Value :
            m.Value.Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"').Replace('`', '\''));
        return sql;
    }

    private static bool IsSqlText(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Leading '-' and '/' are stripped only so that a keyword right after comment markers is
        // still seen; the comment text itself is not skipped.
        string t = s.TrimStart('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n', '-', '/');
        if (t.Length == 0) return false;
        string upper = t.ToUpperInvariant().Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        // Each keyword needs a trailing space, tab or line break, so "SELECT*" is not recognised
        // and falls through to the Base64 attempt.
        return upper.StartsWith("SET ") || upper.StartsWith("SELECT ") || upper.StartsWith("IF ") ||
               upper.StartsWith("INSERT ") || upper.StartsWith("UPDATE ") || upper.StartsWith("DELETE ") ||
               upper.StartsWith("CREATE ") || upper.StartsWith("ALTER ") || upper.StartsWith("DROP ") ||
               upper.StartsWith("EXEC ") || upper.StartsWith("BEGIN ") || upper.StartsWith("WITH ") ||
               upper.StartsWith("DECLARE ") || upper.StartsWith("MERGE ") || upper.StartsWith("TRUNCATE ") ||
               upper.StartsWith("USE ") || upper.StartsWith("GRANT ") || upper.StartsWith("REVOKE ") ||
               upper.StartsWith("PRINT ");
    }

    private static string EnsureDecodedSql(string sql)
    {
        if (string.IsNullOrEmpty(sql)) return "";
        string s = sql.Trim();
        
        // 1. Check if SQL is already raw plain text
        if (IsSqlText(s))
            return CleanSqlText(s);

        // 2. Try decoding Base64 if it's not recognized as plain text
        string decoded = TryDecodeBase64(s);
        if (!string.IsNullOrEmpty(decoded))
            return CleanSqlText(decoded);

        // 3. Fallback to original string
        return CleanSqlText(s);
    }

    private static string TryDecodeBase64(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // All whitespace is removed first, so Base64 that was wrapped across lines or indented in
        // a file still decodes.
        string s = System.Text.RegularExpressions.Regex.Replace(input.Trim(), @"\s+", "");
        // Fewer than 4 characters cannot hold a full Base64 group, so the input is reported as not
        // decoded.
        if (s.Length < 4) return "";
        int pad = s.Length % 4;
        // Base64 length must be a multiple of 4: a remainder of 2 or 3 is padded ("QUJD" is fine,
        // "QUI" becomes "QUI="), while a remainder of 1 cannot be valid, so the last character is
        // dropped instead.
        if (pad == 2) s += "==";
        else if (pad == 3) s += "=";
        else if (pad == 1) s = s.Substring(0, s.Length - 1);
        try
        {
            byte[] bytes = Convert.FromBase64String(s);
            // Any byte sequence decodes under UTF-8 without throwing, so text that merely looks
            // like Base64 is still returned as decoded text; only a format error from
            // FromBase64String gives the empty result.
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }

    private static string DecodeArg(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        string s = input.Trim();

        // 1. Explicit file reference with '@'
        if (s.StartsWith("@"))
        {
            // Quotes around the path are removed so a quoted @"path" still resolves. If the file
            // is missing or unreadable, the whole "@..." text goes on to the checks below.
            string path = s.Substring(1).Trim('"', '\'');
            if (File.Exists(path))
            {
                try
                {
                    string content = File.ReadAllText(path, Encoding.UTF8);
                    // The file content is decoded again, so a file may hold plain SQL, a
                    // connection string or Base64 text.
                    return DecodeArg(content);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error reading argument file: " + ex.Message);
                }
            }
        }

        // 2. Raw file path without '@' (common on Windows CMD when UNC paths are passed)
        else if (File.Exists(s))
        {
            // Only .tmp and .sql files are read, so a plain argument that happens to name some
            // other existing file is left as it is.
            if (s.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string content = File.ReadAllText(s, Encoding.UTF8);
                    return DecodeArg(content);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Error reading argument file: " + ex.Message);
                }
            }
        }

        // 3. Check if string is already SQL or a connection string
        string upper = s.ToUpperInvariant();
        // A connection string is recognised here only when it starts with a keyword, not when the
        // keyword appears later, so that case goes on to the Base64 attempt.
        if (upper.StartsWith("SERVER=") || upper.StartsWith("DATA SOURCE=") ||
            upper.StartsWith("INITIAL CATALOG=") || upper.StartsWith("INTEGRATED SECURITY=") ||
            upper.StartsWith("USER ID=") || IsSqlText(s))
        {
            return CleanSqlText(s);
        }

        // 4. Attempt Base64 decoding
        string decoded = TryDecodeBase64(s);
        if (!string.IsNullOrEmpty(decoded))
            return CleanSqlText(decoded);

        // 5. Default fallback
        return CleanSqlText(s);
    }

    /// <summary>
    /// Open a SqlConnection, falling back to alternative server names if the primary
    /// fails with a network-related error (e.g. machine renamed since install).
    /// Order:
    ///   1. Primary connection string as passed
    ///   2. If Server= is the local machine name, retry against "localhost" then "(local)"
    /// Connect Timeout defaults to 3 unless the caller passes a value between 1 and 15.
    /// </summary>
    static SqlConnection OpenConnectionWithFallback(string connString)
    {
        // --- 1a. Determine effective Connect Timeout ---
        int effectiveConnTimeout = 3;
        var timeoutMatch = System.Text.RegularExpressions.Regex.Match(
            connString, @"Connect(?:ion)?\s*Timeout=(\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only values from 1 to 15 are kept, so the connect step stays inside the 20-second
        // watchdog; anything else, including 0, is replaced by 3.
        if (timeoutMatch.Success
            && int.TryParse(timeoutMatch.Groups[1].Value, out int userTimeout)
            && userTimeout > 0 && userTimeout <= 15)
        {
            effectiveConnTimeout = userTimeout;
        }

        // Every Connect Timeout or Connection Timeout entry is rewritten to the effective value,
        // so a larger value from the caller cannot override it.
        string enhanced = System.Text.RegularExpressions.Regex.Replace(
            connString, @"Connect(?:ion)?\s*Timeout=\d+", "Connect Timeout=" + effectiveConnTimeout,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This check is case-sensitive, so a lower-case key that the regex did not match gets a
        // second Connect Timeout appended.
        if (!enhanced.Contains("Connect Timeout") && !enhanced.Contains("Connection Timeout"))
            enhanced = enhanced.TrimEnd(';') + ";Connect Timeout=" + effectiveConnTimeout + ";";
        
        // Pooling is added only when the caller did not set it. Pooling settings matter little in
        // a short-lived process.
        if (!enhanced.Contains("Pooling"))
            enhanced = enhanced.TrimEnd(';') + ";Pooling=true;Max Pool Size=30;";

        SqlConnection conn = new SqlConnection(enhanced);
        try
        {
            conn.Open();
            return conn;
        }
        catch (SqlException ex)
        {
            // Handshake failures should throw immediately.
            bool isHandshakeIssue = ex.Message.IndexOf("pre-login handshake", StringComparison.OrdinalIgnoreCase) >= 0
                                 || ex.Message.IndexOf("handshake acknowledgement", StringComparison.OrdinalIgnoreCase) >= 0;

            // --- 2. Local machine name fallback ---
            // Applies to network/connection errors: "localhost" or "(local)"
            // are worth trying before giving up.
            bool isNetworkError = !isHandshakeIssue && (
                   ex.Number == 53       // Named Pipes / TCP: network path not found
                || ex.Number == 40       // Server not found / inaccessible
                || ex.Number == 26       // Error locating server/instance
                || ex.Number == -1       // Generic transport failure
                || ex.Message.IndexOf("network-related", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Message.IndexOf("Could not open a connection", StringComparison.OrdinalIgnoreCase) >= 0);

            if (isNetworkError)
            {
                var serverMatch = System.Text.RegularExpressions.Regex.Match(
                    enhanced, @"(?:Server|Data Source)=([^;]+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (serverMatch.Success)
                {
                    string specifiedServer = serverMatch.Groups[1].Value.Trim();
                    string machineName = System.Environment.MachineName;
                    // Only a server equal to this machine's name, with or without \instance, is
                    // retried, because only then do "localhost" and "(local)" point at the same
                    // server.
                    bool isLocal = specifiedServer.Equals(machineName, StringComparison.OrdinalIgnoreCase)
                                || specifiedServer.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase);

                    if (isLocal
                        && !specifiedServer.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                        && !specifiedServer.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                        && !specifiedServer.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                    {
                        // The named instance part, such as "\SQLEXPRESS", is kept so the fallback
                        // names still target that instance.
                        string instanceSuffix = specifiedServer.Contains("\\")
                            ? specifiedServer.Substring(specifiedServer.IndexOf('\\'))
                            : "";

                        // Use shorter timeout for fallback attempts
                        string fallbackCommon = System.Text.RegularExpressions.Regex.Replace(
                            enhanced, @"Connect(?:ion)?\s*Timeout=\d+", "Connect Timeout=2",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        // Try localhost first
                        try
                        {
                            // This is a plain text replace, so every occurrence of the server name
                            // in the connection string changes, including inside other values.
                            string lh = fallbackCommon.Replace(specifiedServer, "localhost" + instanceSuffix);
                            var lc   = new SqlConnection(lh);
                            lc.Open();
                            return lc;
                        }
                        catch
                        {
                            // Try (local) as last resort
                            try
                            {
                                string lp = fallbackCommon.Replace(specifiedServer, "(local)" + instanceSuffix);
                                var lc   = new SqlConnection(lp);
                                lc.Open();
                                return lc;
                            }
                            catch { }
                        }
                    }
                }
            }

            // All fallbacks exhausted — re-throw original
            throw;
        }

    }

    private static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Backslashes are escaped first so the backslashes added for quotes and control characters
        // are not doubled. Other control characters below 0x20 become \u00XX escapes.
        return System.Text.RegularExpressions.Regex.Replace(s.Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t"), "[\u0000-\u001f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
    }

    // Byte arrays become Base64 and dates ISO 8601 text, so neither depends on the type name or
    // the machine culture; every other value keeps its default ToString text.
    private static string FormatValue(object val)
    {
        if (val is byte[]) return Convert.ToBase64String((byte[])val);
        if (val is DateTime || val is DateTimeOffset)
            return ((IFormattable)val).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        return val.ToString();
    }
}
