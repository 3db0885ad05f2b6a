/*
 * Runs the built program as its own process, the way a user does, against the stand-ins that
 * stubs/with-standin.sh starts (the current instance on localhost, the older on localhost;14332,
 * the one without a version on localhost;14333), and reads what it prints and the report file it
 * writes. The rendering rules and CleanInput are called directly.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Every run writes into the same report folder, so the runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQLTempo.Tests
{
    /// <summary>
    /// Runs the built program as a separate dotnet process and checks its standard output and the
    /// one HTML report it leaves in the report folder. Run deletes earlier reports first, so each
    /// test finds exactly its own file; ServerRows and Blocks then pull the server table and the
    /// section buttons out of that report with regular expressions. The tests need servers on
    /// localhost, localhost;14332 and localhost;14333, and expect nothing on port 14339.
    /// ConvertDataTableToHTML and CleanInput are called in-process, with no server.
    /// </summary>
    public class ProgramTests
    {
        // The program's copy beside the tests; it writes its report beside its own folder.
        static readonly string ProgramPath = typeof(Program).Assembly.Location;
        /// <summary>
        /// The parent of the program's own folder: for a/b/SQLTempo.dll it is a.
        /// </summary>
        static readonly string ReportFolder = Path.GetDirectoryName(Path.GetDirectoryName(ProgramPath));

        /// <summary>
        /// Runs the program with the given arguments and returns what it printed, the name of the
        /// report file it wrote (null when none) and that file's text.
        /// </summary>
        static (string output, string reportName, string report) Run(params string[] args)
        {
            // Without this, a report left by an earlier run would make the SingleOrDefault below
            // throw on two matches.
            foreach (string old in Directory.GetFiles(ReportFolder, "*SQLTempo_*.html")) File.Delete(old);

            // Only standard output is redirected, so output holds nothing the program writes to
            // standard error.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(ProgramPath);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // Reading to the end before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Null when the run wrote no report, as for /HELP or /VER.
            string report = Directory.GetFiles(ReportFolder, "*SQLTempo_*.html").SingleOrDefault();
            return (output, report == null ? null : Path.GetFileName(report), report == null ? null : File.ReadAllText(report));
        }

        // The rows of the header's server table, one string per row.
        static string[] ServerRows(string report)
        {
            // Singleline lets the lazy match span lines, and it stops at the first </tbody> after
            // the Version header, so only the server table is taken.
            string body = Regex.Match(report, @"<th>Version</th>.*?<tbody>(.*?)</tbody>", RegexOptions.Singleline).Groups[1].Value;
            return Regex.Matches(body, "<tr>.*?</tr>").Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// Counts section buttons whose label starts with kind and a colon, such as "Instance:".
        /// </summary>
        static int Blocks(string report, string kind) => Regex.Matches(report, "<button class='collapsible'>" + kind + ":").Count;

        [Fact]
        public void Help_and_version_print_their_text_and_write_no_report()
        {
            string readMe = File.ReadAllText(Path.Combine(Path.GetDirectoryName(ProgramPath), "ReadMe.txt"));
            foreach (string arg in new[] { "/HELP", "/?" })
            {
                var help = Run(arg);
                // Both sides are trimmed at the end so a trailing newline alone does not fail the
                // comparison.
                Assert.Equal(readMe.TrimEnd(), help.output.TrimEnd());
                Assert.Null(help.reportName);
            }

            var version = Run("/VER");
            Assert.Equal("SQLTempo version: 1.3.0", version.output.Trim());
            Assert.Null(version.reportName);
        }

        [Fact]
        public void No_arguments_reports_on_localhost_silently()
        {
            var run = Run();

            // With no arguments nothing at all is printed.
            Assert.Equal("", run.output);
            Assert.Matches(@"\\SQLTempo_localhost_\d{6}_\d{6}\.html$", run.reportName);
            string row = Assert.Single(ServerRows(run.report));
            Assert.Contains("<td>16.0.4135.4 RTM Developer Edition (64-bit) - SQL Server 2022</td>", row);
            // On the current server all 11 instance and 10 database sections appear.
            Assert.Equal(11, Blocks(run.report, "Instance"));
            Assert.Equal(10, Blocks(run.report, "Database"));
            // With a single server the tables get no Server column.
            Assert.DoesNotContain("<td>Server</td>", run.report);
        }

        [Fact]
        public void Several_servers_share_one_report()
        {
            // Port 14339 has no listener; the ';' port form is shown with a comma in the report.
            var run = Run("--server=localhost,localhost;14332,localhost;14339");

            // Each server in the name has its ';' turned into '_', so localhost;14332 becomes
            // localhost_14332.
            Assert.Matches(@"\\SQLTempo_localhost_localhost_14332_localhost_14339_\d{6}_\d{6}\.html$", run.reportName);
            string[] rows = ServerRows(run.report);
            Assert.Equal(3, rows.Length);
            Assert.Contains("SQL Server 2022", rows[0]);
            Assert.Contains("<td>Not Supported in SQL Server Version: 14</td>", rows[1]);
            Assert.Contains("- SQL Server 2017</td>", rows[1]);
            Assert.Equal("<tr><td>localhost,14339</td><td colspan='4'>Connection Failed</td></tr>", rows[2]);
            // With several servers each table gains a leading Server column naming the row's
            // source.
            Assert.Contains("<tr class='header'><td>Server</td><td>name</td>", run.report);
            Assert.Contains("<td>localhost</td><td>cost threshold for parallelism</td>", run.report);
            Assert.Contains("<td>localhost,14332</td><td>max degree of parallelism</td>", run.report);
        }

        [Fact]
        public void Instance_and_database_options_pick_the_sections()
        {
            var instance = Run("/I");
            Assert.Equal(11, Blocks(instance.report, "Instance"));
            // /I keeps only instance sections and /D, below, only database sections.
            Assert.Equal(0, Blocks(instance.report, "Database"));

            var database = Run("/D");
            Assert.Equal(0, Blocks(database.report, "Instance"));
            Assert.Equal(10, Blocks(database.report, "Database"));
        }

        [Fact]
        public void Verbose_prints_each_connection_result()
        {
            var run = Run("--server=localhost,localhost;14339", "/V", "/I");

            Assert.Contains("SQL Server Connection Results (localhost): Success", run.output);
            // The unreachable server is reported as a SQL error rather than stopping the run.
            Assert.Contains("SQL Server Connection Results (localhost,14339): SQL Error:", run.output);
        }

        [Fact]
        public void Encrypted_connections_reach_both_servers()
        {
            // --encrypt=true makes the client ask for TLS during PRELOGIN on both connections.
            var run = Run("--server=localhost,localhost;14332", "--encrypt=true", "/I");

            string[] rows = ServerRows(run.report);
            Assert.Contains("SQL Server 2022", rows[0]);
            Assert.Contains("SQL Server 2017", rows[1]);
        }

        [Fact]
        public void A_query_one_server_cannot_answer_is_filled_from_the_other()
        {
            var older = Run("--server=localhost;14332", "/I");
            Assert.Contains("ERROR in CreateInstanceSection - Instance: SQL Services Information", older.report);
            // One fewer than the current server's 11, with an error text where SQL Services
            // Information would be.
            Assert.Equal(10, Blocks(older.report, "Instance"));

            var both = Run("--server=localhost,localhost;14332", "/I");
            Assert.DoesNotContain("ERROR in", both.report);
            // Alone the older server fails this section; with both servers it is a block of 2 rows
            // and no error text.
            Assert.Contains("<button class='collapsible'>Instance: SQL Services Information (2)", both.report);

            // A version query that returns no row still leaves the server its header row.
            var noVersion = Run("--server=localhost;14333", "/I");
            Assert.EndsWith("<td> - Unknown / Future Version</td></tr>", Assert.Single(ServerRows(noVersion.report)));
        }

        [Fact]
        public void Server_list_is_trimmed_with_empty_entries_dropped_and_semicolon_ports()
        {
            // Spaces around names and the empty entries between and after commas are dropped,
            // leaving two servers.
            var run = Run("--server= localhost ,, localhost;14332 ,", "/I");

            Assert.Matches(@"\\SQLTempo_localhost_localhost_14332_\d{6}_\d{6}\.html$", run.reportName);
            string[] rows = ServerRows(run.report);
            Assert.Equal(2, rows.Length);
            Assert.StartsWith("<tr><td>localhost</td>", rows[0]);
            Assert.StartsWith("<tr><td>localhost,14332</td>", rows[1]);
        }

        [Fact]
        public void Blocks_count_rows_encode_cells_and_note_an_empty_result()
        {
            var table = new DataTable();
            table.Columns.Add("a<b");
            table.Rows.Add("Backup & <Cleanup>");
            // The column name and cell must come out HTML-encoded, and the label carries the row
            // count in parentheses.
            string html = Program.ConvertDataTableToHTML(table, "Instance: Jobs", "SELECT 1");
            Assert.StartsWith("<button class='collapsible'>Instance: Jobs (1)", html);
            Assert.Contains("<td>a&lt;b</td>", html);
            Assert.Contains("<td>Backup &amp; &lt;Cleanup&gt;</td>", html);

            table.Rows.Clear();
            string empty = Program.ConvertDataTableToHTML(table, "Instance: Jobs", "SELECT 1");
            // An empty table gets no count, just a non-breaking space after the label, and a note
            // in place of rows.
            Assert.StartsWith("<button class='collapsible'>Instance: Jobs&nbsp;", empty);
            Assert.Contains("<div class='content'>Query Successful, No Records Available</div>", empty);
        }

        [Fact]
        public void CleanInput_keeps_only_word_characters_dots_at_and_hyphens()
        {
            // The colon and space are removed; below, the characters <>|*?" go while the dot, at
            // sign and hyphen stay.
            Assert.Equal("srv1prod", Program.CleanInput("srv:1 prod"));
            Assert.Equal("db-01.corp@x", Program.CleanInput("db-01.corp@x<>|*?\""));
        }
    }
}
