/*
 * Runs the built PurgeMessages program as a child process and checks both its console output and
 * the rows left in fxtb_Messages_Owners. Each test instance starts the python3 server script on a
 * new temp file, waits until loopback port 1433 accepts connections, and on Dispose stops it and
 * deletes the file, so tests never share rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PurgeMessages.Tests
{
    /// <summary>
    /// Runs the real program against the SQL Server stand-in, started on a fresh sqlite file for each test.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Usage = "Enter number of days of faxes to retain";
        readonly string dbFile = Path.GetTempFileName();
        readonly Process server;

        public ProgramTests()
        {
            var root = AppContext.BaseDirectory;
            string stub;
            while (!File.Exists(stub = Path.Combine(root, "stubs", "sqlserver.py"))) root = Path.GetDirectoryName(root);
            server = Process.Start("python3", new[] { stub, dbFile });
            // Tries to connect up to 51 times, 100 ms apart; once tries reaches 50 the filter is
            // false and the SocketException escapes, failing the test.
            for (var tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", 1433).Dispose(); return; }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // The server process is waited on after Kill so it has exited before its file is
            // deleted.
            server.Kill();
            server.WaitForExit();
            File.Delete(dbFile);
        }

        static string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PurgeMessages.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // Standard output is read to the end before WaitForExit so a full pipe cannot block
            // the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static List<long> Query(string sql, params SqlParameter[] parameters)
        {
            using var connection = new SqlConnection("Data Source=localhost;Pooling=false");
            connection.Open();
            var cmd = new SqlCommand(sql, connection);
            cmd.Parameters.AddRange(parameters);
            var ids = new List<long>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
            return ids;
        }

        /// <summary>
        /// The INSERT returns no rows, so Query's empty list is discarded; the same id fills both
        /// id columns.
        /// </summary>
        static void Insert(int id, DateTime created) => Query(
            "INSERT INTO fxtb_Messages_Owners (xUserMsgID, xMessageID, xCrDate) VALUES (@id, @id, @created)",
            new SqlParameter("@id", id), new SqlParameter("@created", created));

        /// <summary>
        /// Ordered ascending, so equality with the expected lists depends on id order.
        /// </summary>
        static List<long> Remaining() => Query("SELECT xMessageID FROM fxtb_Messages_Owners WHERE xMessageID >= @first ORDER BY xMessageID", new SqlParameter("@first", 1));

        [Fact]
        public void PurgeDeletesOnlyRowsCreatedBeforeTheCutoff()
        {
            // Row 2 is one second before the cutoff and row 3 exactly on it, so rows 1 and 2 are
            // purged and rows 3 and 4 remain.
            var cutoff = DateTime.Today.AddDays(-7);
            Insert(1, DateTime.Today.AddDays(-30));
            Insert(2, cutoff.AddSeconds(-1));
            Insert(3, cutoff);
            Insert(4, DateTime.Today);

            var output = Run("7");

            Assert.Contains("Found 2 expired faxes", output);
            Assert.Contains("Purged 2/2 messages", output);
            Assert.Equal(new List<long> { 3, 4 }, Remaining());
        }

        [Fact]
        public void MissingNonNumericOrNegativeDaysPrintUsageAndTouchNoData()
        {
            Insert(1, DateTime.Today.AddDays(-30));

            // The 30-day-old row must survive all three rejected runs.
            Assert.Contains(Usage, Run());
            Assert.Contains(Usage, Run("abc"));
            Assert.Contains(Usage, Run("-1"));
            Assert.Equal(new List<long> { 1 }, Remaining());
        }
    }
}
