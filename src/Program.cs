/*
 * Checks each SQL Server named on the command line, runs a fixed set of diagnostic T-SQL queries
 * against the servers that answered, and writes all results as one self-contained HTML page. Main
 * parses the arguments into GLOBALVARIABLES, TestSQLConnection records one success flag per server
 * in a list that runs parallel to SERVERLIST by index, and BuildReport assembles the header,
 * instance and database sections before saving the file. Every query gets its connection string
 * from BuildConnectionString and runs through GetTableData or GetSingleData, which open a fresh
 * connection per call and return null instead of throwing. Per-server results are merged into one
 * DataTable per query, tagged with a Server column, and rendered by ConvertDataTableToHTML as
 * collapsible blocks whose query text can be copied from an icon.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

//https://github.com/Microsoft/SqlClient
using Microsoft.Data.SqlClient;
using SQLTempo;

namespace SQLTempo
{
    /// <summary>
    /// All members are static and share state only through GLOBALVARIABLES and the
    /// parsed-server-list cache, so the steps in Main must run in their fixed order for the later
    /// methods to see filled lists.
    /// </summary>
    internal class Program
    {
        
        // Cache of parsed server lists, keyed by the raw serverListString.
        private static readonly Dictionary<string, List<string>> _parsedServerListCache = new();

        /// <summary>
        /// SetApplicationArgs must run first because it fills SERVERLIST and the section flags.
        /// TestSQLConnection must come before BuildReport because every report section skips
        /// servers whose entry in SERVERCONNECTIONSUCCESSLIST is false or missing. Help and version
        /// arguments end the process inside SetApplicationArgs, so the later calls never run for
        /// them.
        /// </summary>
        static void Main(string[] args)
        {
            SetApplicationArgs(args);
            TestSQLConnection();
            BuildReport();
            
        }

        //Testing each SQL server's connection string
        static void TestSQLConnection()
        {
            // Recreated on every call so that entry i always describes SERVERLIST[i]; the header
            // and both section builders read the two lists by the same index.
            GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST = new List<bool>();

            // One attempt per server, in list order. A server that fails is still recorded, so the
            // indexes of the two lists stay aligned.
            foreach (var server in GLOBALVARIABLES.SERVERLIST)
            {
                var connectionSuccess = false;
                // The probe always targets master, so it succeeds even on a server with no user
                // databases; the encrypt setting comes from the --encrypt argument.
                string sqlConn = BuildConnectionString(server, "master", GLOBALVARIABLES.ENCRYPT);

                try
                {
                    using SqlConnection cn = new SqlConnection(sqlConn);
                    // Open alone proves the login works; the SELECT 1 round trip below also
                    // confirms the session can run a batch.
                    cn.Open();
                    using (var cmd = new SqlCommand("SELECT 1;", cn))
                        _ = cmd.ExecuteScalar();

                    // Reached only if both the open and the query returned without throwing.
                    connectionSuccess = true;
                    // CONNECTIONSUCCESS is only ever set to true here, so after the loop it means
                    // at least one server answered.
                    GLOBALVARIABLES.CONNECTIONSUCCESS = true;
                    Verbose_Out($"SQL Server Connection Results ({server}): Success");
                }
                catch (SqlException SQLError)
                {
                    // SqlException is caught first so errors raised by the server or the client
                    // driver, such as a failed login or an unreachable instance, are labelled
                    // apart from other failures such as an ArgumentException from a malformed
                    // connection string.
                    Verbose_Out($"SQL Server Connection Results ({server}): SQL Error: {SQLError.Message}");
                }
                catch (Exception ex)
                {
                    Verbose_Out($"SQL Server Connection Results ({server}): General Error: {ex.Message}");
                }
                // Added outside the try, so a success and every kind of failure both append
                // exactly one entry.
                GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST.Add(connectionSuccess);
            }
        }

        // Displays readme.txt
        static void DisplayHelp()
        {
            // ReadMe.txt is looked up in the directory of the path given as the first command-line
            // argument, not in the current working directory.
            string readmePath = Path.Combine(
                Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0])!,
                "ReadMe.txt");
            try
            {
                Console.WriteLine(File.ReadAllText(readmePath));
            }
            catch (Exception ex)
            {
                // Any read failure, such as a missing file or denied access, is printed to the
                // console instead of ending the program with an exception.
                Console.WriteLine($"Unable to read ReadMe.txt ({readmePath}): {ex.Message}");
            }
        }

        //Verbose Output for Debugging
        static void Verbose_Out(string strMessage)
        {

            // Compared as the string "1"; any other value, including the default, keeps output
            // silent.
            if (GLOBALVARIABLES.VERBOSE_FLAG == "1")
            {
                Console.WriteLine(strMessage);
            }

        }

        // Helper to map major version numbers to human-readable SQL Server version names
        static string MapSqlVersionName(string major)
        {
            string versionName;

            // Matches the exact text of the first version segment, such as "15" taken from
            // "15.0.2000.5", so a value with spaces or leading zeros falls through to the default.
            switch (major)
            {
                case "8":
                    versionName = "SQL Server 2000";
                    break;

                case "9":
                    versionName = "SQL Server 2005";
                    break;

                case "10":
                    // Major version 10 is shared by both releases, so the label names both.
                    versionName = "SQL Server 2008 / 2008 R2";
                    break;

                case "11":
                    versionName = "SQL Server 2012";
                    break;

                case "12":
                    versionName = "SQL Server 2014";
                    break;

                case "13":
                    versionName = "SQL Server 2016";
                    break;

                case "14":
                    versionName = "SQL Server 2017";
                    break;

                case "15":
                    versionName = "SQL Server 2019";
                    break;

                case "16":
                    versionName = "SQL Server 2022";
                    break;

                case "17":
                    // This value carries HTML markup; CreateHeaderSection appends the mapped name
                    // without encoding, so the break renders as a new line in the version cell.
                    versionName = "SQL Server 2025<br/>Release date: 2025-11-18: Support end date: 2031-01-06: Ext. end date: 2036-01-06";
                    break;

                default:
                    // Any unlisted value lands here, including null, since a switch on a null
                    // string matches no case label.
                    versionName = "Unknown / Future Version";
                    break;
            }


			return versionName;
        }

        /// <summary>
        /// Arguments are scanned left to right and every check is a substring test, so one argument
        /// can set several values. Help and version end the process at the first argument that
        /// matches them.
        /// </summary>
        static void SetApplicationArgs(string[] args)
        {
            if (args.Length > 0)
            {
                foreach (var thisArg in args)
                {
                    // Help exits before any later argument is read, and any values set by earlier
                    // arguments are discarded with the process.
                    if (thisArg.Contains("/HELP", StringComparison.OrdinalIgnoreCase) || thisArg.Contains("/?"))
                    {
                        DisplayHelp();
                        System.Environment.Exit(0);
                    }

					// Checked before the "/V" test below, which "/VER" would also match.
					if (thisArg.Contains("/VER", StringComparison.OrdinalIgnoreCase))
					{
                        Console.WriteLine("SQLTempo version: " + GLOBALVARIABLES.APPVERSION);
                        System.Environment.Exit(0);
					}


					// The value is taken as everything after the first nine characters, the length
					// of "--server=", so the option text must start the argument.
					if (thisArg.Contains("--server=", StringComparison.OrdinalIgnoreCase))
                    {
						// SERVERNAME and SERVERSTRINGLIST keep the raw text exactly as typed; only
						// SERVERLIST is split into entries.
						GLOBALVARIABLES.SERVERNAME = thisArg.Substring(9);
						// In the list built below, commas separate servers and a semicolon stands
						// in for the comma before a port, because a real comma would split the
						// entry: "--server=srvA;1433, srvB" gives "srvA,1433" and "srvB". Empty
						// entries are dropped and each entry is trimmed.
						GLOBALVARIABLES.SERVERSTRINGLIST = thisArg.Substring(9);

                        // Populate the multi-server list
                        GLOBALVARIABLES.SERVERLIST = thisArg.Substring(9)
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim().Replace(';', ','))
                            .ToList();
                    }

                    if (thisArg.Contains("--encrypt=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ten characters is the length of "--encrypt="; the rest is placed
                        // verbatim into the @@ENCRYPT@@ slot of the connection string template.
                        GLOBALVARIABLES.ENCRYPT = thisArg.Substring(10);
                    }

                    // Also matches "/VER", but that argument has already ended the process above.
                    if (thisArg.Contains("/V", StringComparison.OrdinalIgnoreCase))
                    {
                        GLOBALVARIABLES.VERBOSE_FLAG = "1";
                    }

                    // /D requests the per-database section; /I below requests the instance
                    // section.
                    if (thisArg.Contains("/D", StringComparison.OrdinalIgnoreCase))
                    {
                        GLOBALVARIABLES.REPORTDATABASE_FLAG = "1";
                    }

                    if (thisArg.Contains("/I", StringComparison.OrdinalIgnoreCase))
                    {
                        GLOBALVARIABLES.REPORTINSTANCE_FLAG = "1";
                    }
                }
            }

            // Only when neither /I nor /D was given are both sections switched on; /I alone or /D
            // alone keeps the report to that one section.
            if (GLOBALVARIABLES.REPORTINSTANCE_FLAG == "0" && GLOBALVARIABLES.REPORTDATABASE_FLAG == "0")
            {
                GLOBALVARIABLES.REPORTINSTANCE_FLAG = "1";
                GLOBALVARIABLES.REPORTDATABASE_FLAG = "1";
            }
        }

        /// <summary>
        /// Fills the three placeholders of the CONNECTIONSTRING template; a value whose placeholder
        /// the template lacks has no effect. Every query in the program gets its connection string
        /// here, and the per-database queries differ only in the DATABASE value passed in.
        /// </summary>
        static string BuildConnectionString(string SERVER, string DATABASE = "master", string ENCRYPT = "false")
		{

			string connString = GLOBALVARIABLES.CONNECTIONSTRING;

            // Replacement is plain text, so the server name is inserted exactly as given,
            // including forms like "host\instance" or "host,1433".
            connString = connString.Replace("@@SERVER@@", SERVER);
            connString = connString.Replace("@@DATABASE@@", DATABASE);
            connString = connString.Replace("@@ENCRYPT@@", ENCRYPT);

			// Only the logged copy is masked: the regex rewrites each password= or pwd= value up
			// to the next semicolon, so "User ID=a;Password=x1;" logs as "User
			// ID=a;Password=*****;" while the real string is returned unchanged.
			Verbose_Out("BuildConnectionString Results: " + Regex.Replace(connString, @"(?i)(password|pwd)\s*=[^;]*", "$1=*****"));

			return connString;
		}

		/// <summary>
		/// Builds the body from the enabled sections, wraps it in a page shell holding the
		/// stylesheet and scripts, fills in the elapsed time last, and hands the page to
		/// GenerateHtmlReport.
		/// </summary>
		static void BuildReport()
        {
            Stopwatch stopwatch = new Stopwatch();
            // Started before any section query so the measured time covers every server round
            // trip.
            stopwatch.Start();

            string HTMLREPORT = "";

            // The header always comes first; it also carries the @@ELAPSEDTIME@@ placeholder that
            // is filled at the end.
            HTMLREPORT += CreateHeaderSection();
            
            if (GLOBALVARIABLES.REPORTINSTANCE_FLAG == "1") {  HTMLREPORT += CreateInstanceSection(); }
            if (GLOBALVARIABLES.REPORTDATABASE_FLAG == "1") {  HTMLREPORT += CreateDatabaseSection(); }

            // The shell's script wires each .collapsible button to the element right after it and
            // copies each icon's data-tsql text into its tooltip, so the markup from
            // ConvertDataTableToHTML must keep every button immediately followed by its content
            // div.
            HTMLREPORT = @"<html xmlns:o=""urn:schemas-microsoft-com:office:office""
			xmlns:w=""urn:schemas-microsoft-com:office:word""
			xmlns:m=""http://schemas.microsoft.com/office/2004/12/omml""
			xmlns=""http://www.w3.org/TR/REC-html40"">
			<head>
				<style>
					html {
						font-size: 12px;
						margin: 0px;
						padding: 0px;
						width: 100%;
					}
					body {
						table, th, td {
							border: 1px solid;
							border-collapse: collapse;
							font-size: 12px}
					}
					.title {
						background-color: #204C7D;
						color: white;
						font-size: 18px;
						width: 100%;
						text-align: center;
					}
					.title a {
						color: inherit;
					}
					.header {
						border-style: solid;
						border: 2px solid;
						background-color: #204C7D;
						border-color: black;
						color: white;
						font-weight: bold;
					}
					table, th, td {
					  border: 1px solid;
					  border-color: blue;
					}

					/* Apply this only to tables you want styled */
					.striped-table thead tr {
						background-color: #204C7D;					/* Header color */
						color: white;
						font-weight: bold;
					}

					/* Start alternating AFTER the header row */
					.striped-table tbody tr:nth-child(odd) {
						background-color: #ffffff;					/* White */
					}

					.striped-table tbody tr:nth-child(even) {
						background-color: #a0edf2;					/* Light Blue */
					}

					hr {
					  border: 0;
					  border-top: 1px dashed #333;
					  text-align:center;
					}
					hr:after {
					  content: '\002702';
					  display: inline-block;
					  position: relative;
					  top: -13px;
					  padding: 0 3px;
					  background: #fff;
					  color: #333;
					  font-size: 18px;
					}
					h3 {
					  margin-bottom: 0px;
					  margin-top: 2px;
					}
					.collapsible {
					  background-color: #204C7D;
					  color: white;
					  cursor: pointer;
					  padding: 8px;
					  width: 100%;
					  border: none;
					  text-align: left;
					  outline: none;
					  font-size: 15px;
					}
					.active, .collapsible:hover {
					  background-color: #555;
					}

					.collapsible:after {
					  content: '\002B';
					  color: white;
					  font-weight: bold;
					  float: right;
					  margin-left: 1px;
					}
					.active:after {
					  content: '\2212';
					}
					.content {
					  padding: 0 0px;
					  max-height: 0;
					  overflow: hidden;
					  transition: max-height 0.0s ease-out;
					  background-color: #f1f1f1;
				</style>
			</head>
			<body lang=EN-US link=""#467886"" vlink=""#96607D"" style='tab-interval:.5in;word-wrap:break-word'>
				@@BODY@@
				<script>
				// Populate each tsql icon's hover tooltip from its data-tsql attribute, instead of duplicating
				// the tsql text in a separate title attribute in the HTML source.
				var tsqlIcons = document.querySelectorAll(""[data-tsql]"");
				for (var t = 0; t < tsqlIcons.length; t++) {
					tsqlIcons[t].title = tsqlIcons[t].getAttribute(""data-tsql"");
				}

				var coll = document.getElementsByClassName(""collapsible"");
				var i;

				for (i = 0; i < coll.length; i++) {
				  coll[i].addEventListener(""click"", function() {
					this.classList.toggle(""active"");
					var content = this.nextElementSibling;
					if (content.style.maxHeight){
					  content.style.maxHeight = null;
					} else {
					  content.style.maxHeight = content.scrollHeight + ""px"";
					}
				  });
				}

				// Copies the tsql icon's data-tsql text to the clipboard when it's clicked, without toggling the
				// collapsible section it sits inside of.
				function copyTsqlToClipboard(evt, el) {
				  evt.stopPropagation();
				  var sql = el.getAttribute(""data-tsql"");
				  var textarea = document.createElement(""textarea"");
				  textarea.value = sql;
				  textarea.style.position = ""fixed"";
				  textarea.style.opacity = ""0"";
				  document.body.appendChild(textarea);
				  textarea.focus();
				  textarea.select();
				  try {
					document.execCommand(""copy"");
				  } catch (err) {}
				  document.body.removeChild(textarea);
				}
				</script>
			</body>
			</html>".Replace("@@BODY@@", HTMLREPORT);

//			STOPWATCH!!
            stopwatch.Stop();
           
            // Stopped after the whole page is assembled but before the file is written, so disk
            // time is not counted.
            TimeSpan ts = stopwatch.Elapsed;
            double totalSeconds = ts.TotalSeconds;

            string formattedTime;
            // Strictly greater than 60, so exactly 60 seconds still prints as "60.00 Seconds";
            // 125.5 seconds gives 2 minutes and 5.5 seconds, shown as "2 Minutes, 5.50 Seconds".
            if (totalSeconds > 60)
            {
                // The cast truncates toward zero, so the remaining seconds computed below are
                // always under 60.
                int minutes = (int)ts.TotalMinutes;
                double seconds = totalSeconds - (minutes * 60);
                // The singular label is used only for exactly one minute.
                string minuteLabel = (minutes == 1) ? "Minute" : "Minutes";
                formattedTime = $"{minutes} {minuteLabel}, {seconds:F2} Seconds";
            }
            else
            {
                formattedTime = $"{totalSeconds:F2} Seconds";
            }

            // The placeholder lives in the header markup, which is why it can only be filled after
            // the timing has stopped.
            HTMLREPORT = HTMLREPORT.Replace("@@ELAPSEDTIME@@", formattedTime);

            GenerateHtmlReport(HTMLREPORT);

        }

        /// <summary>
        /// Fills the host details from the local machine, then adds one row per listed server,
        /// running a few single-value queries against master for each server that passed the
        /// connection test.
        /// </summary>
        static string CreateHeaderSection()
        {
			string htmlOutput = @"<table class='title'>
	        <tr>
				<td>
					<div style='font-size: 22px; font-weight: bold;'>SQLTempo</div>
					<div style='font-size: 12px; font-weight: normal;'>by <a href='https://www.samporter.example'>Sam Porter</a> &copy; 2026 - All Rights Reserved</div>
				</td>
	        </tr>
			</table></br>
			<h3>General Information</h3>
			<table class='striped-table'>
			<thead>
				<tr>
					<th>Description</th>
					<th>Value</th>
				</tr>
			</thead>
			<tbody>
	        <tr>
		        <td>Report Time:</td>
		        <td>@@REPORTTIME@@</td>
	        </tr>
	        <tr>
		        <td>Report Elapsed Time:</td>
		        <td>@@ELAPSEDTIME@@</td>
	        </tr>
	        <tr>
		        <td>Host Command Line:</td>
		        <td>@@COMMANDLINE@@</td>
	        </tr>
	        <tr>
		        <td>Host Application Version:</td>
		        <td>@@APPVERSION@@</td>
	        </tr>
	        <tr>
		        <td>Host Machine Name :</td>
		        <td>@@OSMACHINENAME@@</td>
	        </tr>
	        <tr>
		        <td>Host Description :</td>
		        <td>@@OSDESCRIPTION@@</td>
	        </tr>
			<tr>
		        <td>Host Architecture :</td>
		        <td>@@OSARCHITECTURE@@</td>
	        </tr>
			<tr>
				<td>Host Current Date/Time :</td>
				<td>@@OSCURRENTTIME@@</td>
			</tr>
			</tbody>
        </table></br>
		<h3>SQL Server / Instance Information</h3>
		<table class='striped-table'>
		<thead>
			<tr>
				<th>Server/Instance</th>
				<th>Time</th>
				<th>Time Zone</th>
				<th>Update Time</th>
				<th>Version</th>
			</tr>
		</thead>
		<tbody>
		@@SERVERROWS@@
		</tbody>
        </table></br>";

			// Global Information
            DateTime ReportTime = DateTime.Now;
            // DateTime.ToString() uses the current culture's format, so this text looks different
            // on machines with different regional settings.
            htmlOutput = htmlOutput.Replace("@@REPORTTIME@@", ReportTime.ToString());
            // Shows the exact arguments the run was started with, including the --server list.
            htmlOutput = htmlOutput.Replace("@@COMMANDLINE@@", System.Environment.CommandLine);
            // The same version that /VER prints.
            htmlOutput = htmlOutput.Replace("@@APPVERSION@@", GLOBALVARIABLES.APPVERSION);
            htmlOutput = htmlOutput.Replace("@@OSMACHINENAME@@", System.Environment.MachineName);
            htmlOutput = htmlOutput.Replace("@@OSDESCRIPTION@@", System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            htmlOutput = htmlOutput.Replace("@@OSARCHITECTURE@@", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
            // Read a moment after ReportTime, so the two can differ slightly; both are host time,
            // unlike the server times in the rows below.
            htmlOutput = htmlOutput.Replace("@@OSCURRENTTIME@@", System.DateTime.Now.ToString());

			// One row per monitored server/instance

			string serverRows = "";
            // Rows follow SERVERLIST order; index i also selects the matching entry in the success
            // list.
            for (int i = 0; i < GLOBALVARIABLES.SERVERLIST.Count; i++)
            {
                string thisServer = GLOBALVARIABLES.SERVERLIST[i];
                // A missing entry counts as failed, so a success list shorter than the server list
                // cannot cause an index error.
                bool serverConnected = i < GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST.Count && GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST[i];

                if (!serverConnected)
                {
                    serverRows += "<tr>";
                    serverRows += "<td>" + WebUtility.HtmlEncode(thisServer) + "</td>";
                    // One cell spans the four data columns so the row still lines up with the
                    // five-column header; no query is sent to a failed server.
                    serverRows += "<td colspan='4'>Connection Failed</td>";
                    serverRows += "</tr>";
                    continue;
                }

                // All header queries run against master on the current server.
                string thisConn = BuildConnectionString(thisServer, "master", GLOBALVARIABLES.ENCRYPT);

                // Getting SQL Version Information
                string sqlFullVersion = GetSingleData(@"SELECT CAST(SERVERPROPERTY('productversion') as nvarchar(max)) + ' ' 
	        + CAST(SERVERPROPERTY ('productlevel') as nvarchar(max))
            + ' ' + CAST(SERVERPROPERTY ('edition') as nvarchar(max))", thisConn);

                // Get the major version (first segment) and map to product name; a version query
                // that failed or returned no row gives null, which maps to the unknown label.
                var majorVersion = sqlFullVersion?.Split('.')[0];

                // The first dot-separated segment of the product version picks the name:
                // "16.0.4135.4 RTM Developer Edition" splits to "16", which selects the 2022 label
                // and, being at least 15, also enables the time zone query below.
                string sqlVersion = MapSqlVersionName(majorVersion);

                // Getting SQL Time
                string sqlTime = GetSingleData("SELECT SYSDATETIMEOFFSET();", thisConn);

                string sqlTimeZoneShort;

                // CURRENT_TIMEZONE() exists only from major version 15, so older servers, and a
                // major version that is missing or not a number, get a text note naming it instead
                // of a query that would fail.
                if (int.TryParse(majorVersion, out int majorNumber) && majorNumber >= 15)
                {
                    sqlTimeZoneShort = GetSingleData("SELECT CURRENT_TIMEZONE();", thisConn);
                }
                else
                {
                    sqlTimeZoneShort = "Not Supported in SQL Server Version: " + majorVersion;
                }

                // Getting SQL uptime

                string sqlUpSince = GetSingleData(@"SELECT COALESCE(NULLIF(CAST((DATEDIFF(mi,create_date,GetDate())/1440 ) as varchar),'0') + ' day(s), ','')
	        + COALESCE(NULLIF(CAST(((DATEDIFF(mi,create_date,GetDate())%1440)/60) as varchar),'0') + ' hour(s), ','')
	        + CAST((DATEDIFF(mi,create_date,GetDate())%60) as varchar) + 'min' AS UpTime
            FROM sys.databases 
            WHERE NAME='tempdb'", thisConn);

                // Server/Instance / Time / Time Zone / Uptime / Version
                serverRows += "<tr>";
                // The uptime cell comes from tempdb's create_date, which is reset each time the
                // instance starts. The query splits the minutes since then, so 1565 minutes reads
                // "1 day(s), 2 hour(s), 5min", and NULLIF drops a zero day or hour part, so 5
                // minutes reads just "5min".
                serverRows += "<td>" + WebUtility.HtmlEncode(thisServer) + "</td>";
                serverRows += "<td>" + WebUtility.HtmlEncode(sqlTime) + "</td>";
                serverRows += "<td>" + WebUtility.HtmlEncode(sqlTimeZoneShort) + "</td>";
                serverRows += "<td>" + WebUtility.HtmlEncode(sqlUpSince) + "</td>";
                // Every value from the server is HTML-encoded, but the mapped version name is
                // appended as is so the <br/> inside one of its values renders as a line break.
                serverRows += "<td>" + WebUtility.HtmlEncode(sqlFullVersion) + " - " + sqlVersion + "</td>";
                serverRows += "</tr>";
            }

            // The rows are collected into one string first and placed into the table body with a
            // single replacement.
            htmlOutput = htmlOutput.Replace("@@SERVERROWS@@", serverRows);

			return htmlOutput;
        }

        /// <summary>
        /// Runs each instance-level query once per connected server against master and renders one
        /// collapsible table per query that combines the rows of all servers.
        /// </summary>
        static string CreateInstanceSection()
        {
            string htmlOutput = "";

            // With one server an added Server column would repeat the same value on every row, so
            // it is dropped before rendering in that case.
            bool multiServer = GLOBALVARIABLES.SERVERLIST.Count > 1;

            (string query, string sectionName)[] sections =
            {
                (@"SELECT DISTINCT vs.volume_mount_point, vs.file_system_type, vs.logical_volume_name, 
			CONVERT(DECIMAL(18,2), vs.total_bytes/1073741824.0) AS [Total Size (GB)],
			CONVERT(DECIMAL(18,2), vs.available_bytes/1073741824.0) AS [Available Size (GB)],  
			CONVERT(DECIMAL(18,2), vs.available_bytes * 1. / vs.total_bytes * 100.) AS [Space Free %],
			vs.supports_compression, vs.is_compressed, 
			vs.supports_sparse_files, vs.supports_alternate_streams
			FROM sys.master_files AS f WITH (NOLOCK)
			CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.[file_id]) AS vs 
			ORDER BY vs.volume_mount_point OPTION (RECOMPILE);", "Instance: SQL Volume Information"),
                (@"CREATE TABLE #FileStats(
				[db] sysname not null,
				[name] [sysname] not null,
				[file_group] [sysname] null,
				[physical_name] [nvarchar](260) NOT NULL,
				[type_desc] [nvarchar](60) NOT NULL,
				[size] [varchar](33) NOT NULL,
				[space_used] [varchar](33)  NULL,
				[free_space] [varchar](33)  NULL,
				[pct_used] [float]  NULL,
				[max_size] [varchar](33) NOT NULL,
				[growth] [varchar](33) NOT NULL
			) 
			DECLARE @DB sysname
			DECLARE cDBs CURSOR FOR
				SELECT [name] FROM sys.databases
				WHERE [database_id]>4
				AND source_database_id IS NULL
				AND state = 0 --ONLINE
				ORDER BY name
			
			OPEN cDBs
			FETCH NEXT FROM cDBs INTO @DB
			WHILE @@FETCH_STATUS = 0
			BEGIN
				DECLARE @SQL nvarchar(max)
				SET @SQL = N'USE ' + QUOTENAME(@DB) + ';
					INSERT INTO #FileStats(db,name,file_group,physical_name,type_desc,size,space_used,free_space,[pct_used],max_size,growth)
					select DB_NAME() db,
					f.name,
					fg.name as file_group,
					f.physical_name,
					f.type_desc,
					CASE WHEN (f.size/128) < 1024 THEN CAST(f.size/128 as varchar) + '' MB'' 
						ELSE CAST(CAST(ROUND(f.size/(128*1024.0),1) as float) as varchar) + '' GB'' 
						END as size,
					CASE WHEN FILEPROPERTY(f.name,''spaceused'')/128 < 1024 THEN CAST(FILEPROPERTY(f.name,''spaceused'')/128 as varchar) + '' MB''
						ELSE CAST(CAST(ROUND(FILEPROPERTY(f.name,''spaceused'')/(128*1024.0),1) as float) as varchar) + '' GB'' 
						END space_used,
					CASE WHEN (f.size - FILEPROPERTY(f.name,''spaceused''))/128 < 1024 THEN CAST((f.size - FILEPROPERTY(f.name,''spaceused''))/128 as varchar) + '' MB''
						ELSE CAST(CAST(ROUND((f.size - FILEPROPERTY(f.name,''spaceused''))/(128*1024.0),1) as float) as varchar) + '' GB''
						END free_space,
					ROUND((FILEPROPERTY(f.name,''spaceused''))/CAST(size as float)*100,2) as [pct_used],
					CASE WHEN f.max_size =-1 THEN ''unlimited'' 
						WHEN f.max_size/128 < 1024 THEN CAST(f.max_size/128 as varchar) + '' MB'' 
						ELSE CAST(f.max_size/(128*1024) as varchar) + '' GB''
						END as max_size,
					CASE WHEN f.is_percent_growth=1 THEN CAST(f.growth as varchar) + ''%''
						WHEN f.growth = 0 THEN ''none''
						WHEN f.growth/128 < 1024 THEN CAST(f.growth/128 as varchar) + '' MB'' 
						ELSE CAST(CAST(ROUND(f.growth/(128*1024.0),1) as float) as varchar) + '' GB''
						END growth
					from sys.database_files f
					LEFT JOIN sys.filegroups fg on f.data_space_id = fg.data_space_id
					where f.type_desc <> ''FULLTEXT'''
				exec sp_executesql @SQL	
					
				FETCH NEXT FROM cDBs INTO @DB
			END
			CLOSE cDBs
			DEALLOCATE cDBs

			SELECT * FROM #FileStats order by 1

			DROP TABLE #FileStats", "Instance: Database Files"),
                (@"SELECT tab.[Drive], tab.volume_mount_point AS [Volume Mount Point], 
			CASE 
				WHEN num_of_reads = 0 THEN 0 
				ELSE (io_stall_read_ms/num_of_reads) 
			END AS [Read Latency],
			CASE 
				WHEN num_of_writes = 0 THEN 0 
				ELSE (io_stall_write_ms/num_of_writes) 
			END AS [Write Latency],
			CASE 
				WHEN (num_of_reads = 0 AND num_of_writes = 0) THEN 0 
				ELSE (io_stall/(num_of_reads + num_of_writes)) 
			END AS [Overall Latency],
			CASE 
				WHEN num_of_reads = 0 THEN 0 
				ELSE (num_of_bytes_read/num_of_reads) 
			END AS [Avg Bytes/Read],
			CASE 
				WHEN num_of_writes = 0 THEN 0 
				ELSE (num_of_bytes_written/num_of_writes) 
			END AS [Avg Bytes/Write],
			CASE 
				WHEN (num_of_reads = 0 AND num_of_writes = 0) THEN 0 
				ELSE ((num_of_bytes_read + num_of_bytes_written)/(num_of_reads + num_of_writes)) 
			END AS [Avg Bytes/Transfer]
			FROM (SELECT LEFT(UPPER(mf.physical_name), 2) AS Drive, SUM(num_of_reads) AS num_of_reads,
						 SUM(io_stall_read_ms) AS io_stall_read_ms, SUM(num_of_writes) AS num_of_writes,
						 SUM(io_stall_write_ms) AS io_stall_write_ms, SUM(num_of_bytes_read) AS num_of_bytes_read,
						 SUM(num_of_bytes_written) AS num_of_bytes_written, SUM(io_stall) AS io_stall, vs.volume_mount_point 
				  FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
				  INNER JOIN sys.master_files AS mf WITH (NOLOCK)
				  ON vfs.database_id = mf.database_id AND vfs.file_id = mf.file_id
				  CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.[file_id]) AS vs 
				  GROUP BY LEFT(UPPER(mf.physical_name), 2), vs.volume_mount_point) AS tab
			ORDER BY [Overall Latency] OPTION (RECOMPILE);", "Instance: Drive Latency"),
                (@"SELECT DB_NAME(sp.database_id) AS [Database Name], 
        	sp.[file_id], sp.page_id, sp.event_type, 
        	sp.error_count, sp.last_update_date,
        	mf.name AS [Logical Name], mf.physical_name AS [File Path]
        	FROM msdb.dbo.suspect_pages AS sp WITH (NOLOCK)
        	INNER JOIN sys.master_files AS mf WITH (NOLOCK)
        	ON mf.database_id = sp.database_id 
        	AND mf.file_id = sp.file_id
        	ORDER BY sp.database_id OPTION (RECOMPILE);", "Instance: Suspect Pages"),
                (@"SELECT ISNULL(d.[name], bs.[database_name]) AS [Database], d.recovery_model_desc AS [Recovery Model], 
            d.log_reuse_wait_desc AS [Log Reuse Wait Desc],
	        CONVERT(DECIMAL(18,2), ds.cntr_value/1024.0) AS [Total Data File Size on Disk (MB)],
	        CONVERT(DECIMAL(18,2), ls.cntr_value/1024.0) AS [Total Log File Size on Disk (MB)], 
	        CAST(CAST(lu.cntr_value AS FLOAT) / CAST(ls.cntr_value AS FLOAT) AS DECIMAL(18,2)) * 100 AS [Log Used %],
            MAX(CASE WHEN bs.[type] = 'D' THEN bs.backup_finish_date ELSE NULL END) AS [Last Full Backup],
	        MAX(CASE WHEN bs.[type] = 'D' THEN CONVERT (BIGINT, bs.compressed_backup_size / 1048576 ) ELSE NULL END) AS [Last Full Compressed Backup Size (MB)],
	        MAX(CASE WHEN bs.[type] = 'D' THEN CONVERT (DECIMAL(18,2), bs.backup_size /bs.compressed_backup_size ) ELSE NULL END) AS [Backup Compression Ratio],
            MAX(CASE WHEN bs.[type] = 'I' THEN bs.backup_finish_date ELSE NULL END) AS [Last Differential Backup],
            MAX(CASE WHEN bs.[type] = 'L' THEN bs.backup_finish_date ELSE NULL END) AS [Last Log Backup],
	        DATABASEPROPERTYEX ((d.[name]), 'LastGoodCheckDbTime') AS [Last Good CheckDB]
            FROM sys.databases AS d WITH (NOLOCK)
            INNER JOIN sys.master_files as mf WITH (NOLOCK)
            ON d.database_id = mf.database_id
            LEFT OUTER JOIN msdb.dbo.backupset AS bs WITH (NOLOCK)
            ON bs.[database_name] = d.[name]
            AND bs.backup_finish_date > GETDATE()- 30
            LEFT OUTER JOIN sys.dm_os_performance_counters AS lu WITH (NOLOCK)
            ON d.name = lu.instance_name
            LEFT OUTER JOIN sys.dm_os_performance_counters AS ls WITH (NOLOCK)
            ON d.name = ls.instance_name
            INNER JOIN sys.dm_os_performance_counters AS ds WITH (NOLOCK)
            ON d.name = ds.instance_name
            WHERE d.name <> N'tempdb'
            AND lu.counter_name LIKE N'Log File(s) Used Size (KB)%' 
            AND ls.counter_name LIKE N'Log File(s) Size (KB)%'
            AND ds.counter_name LIKE N'Data File(s) Size (KB)%'
            AND ls.cntr_value > 0 
            GROUP BY ISNULL(d.[name], bs.[database_name]), d.recovery_model_desc, d.log_reuse_wait_desc, d.[name],
                     CONVERT(DECIMAL(18,2), ds.cntr_value/1024.0),
	                 CONVERT(DECIMAL(18,2), ls.cntr_value/1024.0), 
                     CAST(CAST(lu.cntr_value AS FLOAT) / CAST(ls.cntr_value AS FLOAT) AS DECIMAL(18,2)) * 100
            ORDER BY d.recovery_model_desc, d.[name] OPTION (RECOMPILE);", "Instance: SQL Backup"),
                (@"SELECT name, value, value_in_use, minimum, maximum, [description], is_dynamic, is_advanced
			FROM sys.configurations WITH (NOLOCK)
			ORDER BY name OPTION (RECOMPILE);", "Instance: SQL Instance Configuration"),
                (@"SET ANSI_WARNINGS OFF
			DECLARE @FromDate char(8)
			DECLARE @NumDays Int
			DECLARE @HTML nvarchar(max)
			SET @NumDays=7
			SET @FromDate = CONVERT(char(8), (select dateadd (day,(-1*@NumDays), getdate())), 112);

			WITH nextRun as (
				SELECT js.job_id, 
					MAX(CONVERT(datetime,CONVERT(CHAR(8), NULLIF(next_run_date,0), 112) 
						+ ' ' 
						+ STUFF(STUFF(RIGHT('000000' 
						+ CONVERT(VARCHAR(8), next_run_time), 6), 5, 0, ':'), 3, 0, ':') )
						) as next_run_time
				FROM msdb..sysjobschedules js
				GROUP BY js.job_id
			),
			lastRun as (
				SELECT jh.job_id,CONVERT(datetime,CONVERT(CHAR(8), run_date, 112) 
					+ ' ' 
					+ STUFF(STUFF(RIGHT('000000' 
					+ CONVERT(VARCHAR(8), run_time), 6), 5, 0, ':'), 3, 0, ':') ) as last_run_time,
					run_status as last_run_status,
					CAST(message as nvarchar(max)) as last_result,
					ROW_NUMBER() OVER(PARTITION BY job_id ORDER BY run_date DESC,run_time DESC) rnum
				FROM msdb..sysjobhistory jh
				WHERE run_status IN(0,1,3) AND step_id = 0 --Succeeded/Failed/Cancelled job outcomes
			)
			,JobStats AS (
				select name,
						MAX(enabled) enabled,
						SUM(CASE WHEN run_status = 1 THEN 1 ELSE 0 END) as SucceededCount,
						SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) as FailedCount,
						SUM(CASE WHEN run_status = 3 THEN 1 ELSE 0 END) as CancelledCount,
						MAX(last_run_time) last_run_time,
						MAX(next_run_time) next_run_time,
						MAX(last_run_status) last_run_status,
						COALESCE(MAX(last_result),'Unknown') last_result
				from msdb..sysjobs j
				LEFT JOIN msdb..sysjobhistory jh ON j.job_id = jh.job_id AND jh.run_date >= @FromDate and jh.step_id = 0
				LEFT JOIN nextrun ON j.job_id = nextrun.job_id
				LEFT JOIN lastRun ON j.job_id = lastRun.job_id AND rnum=1
				GROUP BY name
			)
			SELECT * FROM JobStats
					ORDER BY 1", "Instance: Job Status"),
                (@"SELECT servicename, process_id, startup_type_desc, status_desc,
			last_startup_time, service_account, is_clustered, cluster_nodename, [filename],
			instant_file_initialization_enabled
			FROM sys.dm_server_services WITH (NOLOCK) OPTION (RECOMPILE)", "Instance: SQL Services Information"),
                (@"SELECT cpu_count AS [Logical CPU Count], scheduler_count, 
			(socket_count * cores_per_socket) AS [Physical Core Count], 
			socket_count AS [Socket Count], cores_per_socket, numa_node_count,
			physical_memory_kb/1024 AS [Physical Memory (MB)], 
			max_workers_count AS [Max Workers Count], 
			affinity_type_desc AS [Affinity Type], 
			sqlserver_start_time AS [SQL Server Start Time],
			DATEDIFF(hour, sqlserver_start_time, GETDATE()) AS [SQL Server Up Time (hrs)],
			virtual_machine_type_desc AS [Virtual Machine Type], 
			softnuma_configuration_desc AS [Soft NUMA Configuration], 
			sql_memory_model_desc
			FROM sys.dm_os_sys_info WITH (NOLOCK) OPTION (RECOMPILE)", "Instance: SQL Hardware Information"),
                (@"SET NOCOUNT ON
			CREATE TABLE #ErrorLog(
				LogDate datetime,
				ErrorSource nvarchar(max),
				ErrorMessage nvarchar(max)
			)

			CREATE TABLE #ErrorLogs(
				ID INT primary key not null,
				LogDate DateTime NOT NULL,
				LogFileSize bigint
			)

			--Get a list of available error logs
			INSERT INTO #ErrorLogs(ID,LogDate,LogFileSize)
			EXEC master.dbo.xp_enumerrorlogs

			DECLARE @ErrorLogID int

			DECLARE cErrorLogs CURSOR FOR
				SELECT ID
				FROM #ErrorLogs
				--WHERE LogDate >= @MinDate

			OPEN cErrorLogs
			FETCH NEXT FROM cErrorLogs INTO @ErrorLogID
			-- Read applicable error logs into the #errorlog table
			WHILE @@FETCH_STATUS = 0
			BEGIN
				INSERT INTO #ErrorLog(LogDate,ErrorSource,ErrorMessage)
				exec sp_readerrorlog @ErrorLogID
				FETCH NEXT FROM cErrorLogs INTO @ErrorLogID
			END

			CLOSE cErrorLogs
			DEALLOCATE cErrorLogs

			select * from #ErrorLog 
			WHERE ERRORSOURCE NOT LIKE 'Backup'
			AND ErrorMessage NOT LIKE '%This is an informational message%'
			AND ErrorMessage NOT LIKE 'Authentication mode is%'
			AND ErrorMessage NOT LIKE 'System Manufacturer%'
			AND ErrorMessage NOT LIKE 'All rights reserved.'
			AND ErrorMessage NOT LIKE 'Server Process ID is%'
			AND ErrorMessage NOT LIKE 'Starting up database%'
			AND ErrorMessage NOT LIKE 'Registry startup parameters%'
			AND ErrorMessage NOT LIKE '(c)%'
			AND ErrorMessage NOT LIKE 'Server is listening on%'
			AND ErrorMessage NOT LIKE 'Server local connection provider is ready to accept connection on%'
			AND ErrorMessage NOT LIKE 'Logging SQL Server messages in file%'
			AND ErrorMessage <> 'Clearing tempdb database.'
			AND ErrorMessage <> 'Using locked pages for buffer pool.'
			AND ErrorMessage <> 'Service Broker manager has started.'
			AND LogDate >= GetDate() - 7 AND LogDate <= GetDate()
			order by 1 desc

			DROP TABLE #ErrorLog
			DROP TABLE #ErrorLogs", "Instance: Error Log Information (7 Days Max)"),
                (@"USE msdb;  
			SELECT items.subject,  
				items.last_mod_date  
				,l.description
				,recipients AS emailTO
				,copy_recipients AS emailCC
				,blind_copy_recipients AS emailBC
				FROM dbo.sysmail_faileditems (NOLOCK) as items  
			INNER JOIN dbo.sysmail_event_log (NOLOCK) AS l  
				ON items.mailitem_id = l.mailitem_id  
				where items.last_mod_date >= GetDate() - 7 AND items.last_mod_date <= GetDate()
			order by 2 desc", "Instance: Database Email Log (7 Days Max)")
            };

            // Queries run in array order, which is also the order of the blocks in the report;
            // every server answers one query before the next query starts.
            foreach (var section in sections)
            {
                Verbose_Out("CreateInstanceSection - " + section.sectionName);

                // Stays null until some server returns a table; the first such table becomes the
                // accumulator and the later servers' tables are merged into it.
                DataTable combinedTable = null;

                for (int i = 0; i < GLOBALVARIABLES.SERVERLIST.Count; i++)
                {
                    // Servers that failed the connection test, or have no recorded result, are
                    // skipped without sending a query.
                    if (i >= GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST.Count || !GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST[i]) continue;

                    string thisServer = GLOBALVARIABLES.SERVERLIST[i];
                    string thisConn = BuildConnectionString(thisServer, "master", GLOBALVARIABLES.ENCRYPT);

                    // GetTableData returns null on any connection or query error, which the check
                    // below handles the same way as a missing result table.
                    DataSet serverResults = GetTableData(section.query, thisConn);

                    // A failure on one server skips only that server; the section still renders
                    // from the rows of the others.
                    if (serverResults?.Tables == null || serverResults.Tables.Count == 0 || serverResults.Tables[0] == null)
                    {
                        Verbose_Out("ERROR in CreateInstanceSection - " + section.sectionName + " (" + thisServer + ")");
                        continue;
                    }

                    // The Server column is inserted at position 0, before the query's own columns,
                    // and filled row by row so the merged table and its sort can tell the servers
                    // apart.
                    DataTable thisServerTable = serverResults.Tables[0];
                    // Tag each row with its originating server
                    thisServerTable.Columns.Add("Server", typeof(string)).SetOrdinal(0);
                    foreach (DataRow dr in thisServerTable.Rows)
                    {
                        dr["Server"] = thisServer;
                    }

                    if (combinedTable == null)
                    {
                        combinedTable = thisServerTable;
                    }
                    else
                    {
                        // Merge matches columns by name, so results of the same query line up
                        // across servers; a column only one server returns is added and stays
                        // empty for the other servers' rows.
                        combinedTable.Merge(thisServerTable);
                    }
                }

                // Null here means no server produced a table at all; that differs from an empty
                // table, which still renders as a block with a no-records note.
                if (combinedTable != null)
                {
                    // Sorts by Server, then by the query's first column; for the volume query that
                    // gives "[Server] ASC, [volume_mount_point] ASC". Names are bracketed because
                    // many column aliases contain spaces or symbols.
                    string sortExpression = "[" + combinedTable.Columns[0].ColumnName + "] ASC";
                    // A query that returned no columns would leave only Server, so the second sort
                    // key is optional.
                    if (combinedTable.Columns.Count > 1)
                    {
                        sortExpression += ", [" + combinedTable.Columns[1].ColumnName + "] ASC";
                    }
                    DataView dv = combinedTable.DefaultView;
                    dv.Sort = sortExpression;
                    // The sort exists only on the view, so ToTable is what produces a table whose
                    // rows are in sorted order.
                    var finalTable = dv.ToTable();

                    // Keep a single-server report identical in shape to the original layout
                    if (!multiServer)
                    {
                        // Removed after sorting; with one server the Server key is constant, so
                        // the row order equals sorting by the query's first column alone.
                        finalTable.Columns.Remove("Server");
                    }

                    // The query text is passed along so the rendered block can offer it for
                    // copying.
                    htmlOutput += ConvertDataTableToHTML(finalTable, section.sectionName, section.query);
                }
                else
                {
                    // Appended as bare text rather than as a collapsible block, so no button or
                    // icon appears for this query.
                    htmlOutput += "ERROR in CreateInstanceSection - " + section.sectionName;
                }
            }

            Verbose_Out("CreateInstanceSection - Returning HTML");

            return htmlOutput;
        }

        /// <summary>
        /// Runs each database-level query in every online user database of every connected server,
        /// connecting with that database as the initial catalog so DB_ID() and DB_NAME() inside the
        /// queries refer to it, and merges everything into one table per query.
        /// </summary>
        static string CreateDatabaseSection()
        {
            string htmlOutput = "";

            bool multiServer = GLOBALVARIABLES.SERVERLIST.Count > 1;

            (string query, string sectionName)[] sections =
            {
            (@"SELECT DB_NAME() As database_name, configuration_id, name, [value] AS [value_for_primary], value_for_secondary
			FROM sys.database_scoped_configurations WITH (NOLOCK) OPTION (RECOMPILE);", "Database: Database Scoped Configuration"),
                (@"SELECT TOP (30) bs.machine_name, bs.server_name, bs.database_name AS [Database Name], bs.recovery_model,
			CONVERT (BIGINT, bs.backup_size / 1048576 ) AS [Uncompressed Backup Size (MB)],
			CONVERT (BIGINT, bs.compressed_backup_size / 1048576 ) AS [Compressed Backup Size (MB)],
			CONVERT (NUMERIC (20,2), (CONVERT (FLOAT, bs.backup_size) /
			CONVERT (FLOAT, bs.compressed_backup_size))) AS [Compression Ratio], bs.has_backup_checksums, bs.is_copy_only, bs.encryptor_type,
			DATEDIFF (SECOND, bs.backup_start_date, bs.backup_finish_date) AS [Backup Elapsed Time (sec)],
			bs.backup_finish_date AS [Backup Finish Date], bmf.physical_device_name AS [Backup Location], bmf.physical_block_size
			FROM msdb.dbo.backupset AS bs WITH (NOLOCK)
			INNER JOIN msdb.dbo.backupmediafamily AS bmf WITH (NOLOCK)
			ON bs.media_set_id = bmf.media_set_id  
			WHERE bs.database_name = DB_NAME(DB_ID())
			AND bs.[type] = 'D' -- Change to L if you want Log backups
			ORDER BY bs.backup_finish_date DESC OPTION (RECOMPILE);", "Database: Recent Full Backups"),
                (@"SELECT TOP(25) p.name AS [SP Name], qs.execution_count AS [Execution Count],
			ISNULL(qs.execution_count/DATEDIFF(Minute, qs.cached_time, GETDATE()), 0) AS [Calls/Minute],
			qs.total_elapsed_time/qs.execution_count AS [Avg Elapsed Time],
			qs.total_worker_time/qs.execution_count AS [Avg Worker Time],    
			qs.total_logical_reads/qs.execution_count AS [Avg Logical Reads],
			CONVERT(nvarchar(25), qs.last_execution_time, 20) AS [Last Execution Time],
			CONVERT(nvarchar(25), qs.cached_time, 20) AS [Plan Cached Time]
			-- ,qp.query_plan AS [Query Plan] -- Uncomment if you want the Query Plan
			FROM sys.procedures AS p WITH (NOLOCK)
			INNER JOIN sys.dm_exec_procedure_stats AS qs WITH (NOLOCK)
			ON p.[object_id] = qs.[object_id]
			CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) AS qp
			WHERE qs.database_id = DB_ID()
			AND DATEDIFF(Minute, qs.cached_time, GETDATE()) > 0
			AND CONVERT(nvarchar(max), qp.query_plan) COLLATE Latin1_General_BIN2 LIKE N'%<MissingIndexes>%'
			ORDER BY qs.execution_count DESC OPTION (RECOMPILE);", "Database: Cached SP Missing Indexes"),
                (@"SELECT DISTINCT CONVERT(decimal(18,2), migs.user_seeks * migs.avg_total_user_cost * (migs.avg_user_impact * 0.01)) AS [index_advantage], 
			CONVERT(nvarchar(25), migs.last_user_seek, 20) AS [last_user_seek], 
			mid.[statement] AS [Database.Schema.Table],
			mid.equality_columns, mid.inequality_columns, mid.included_columns, migs.user_seeks, 
			CONVERT(decimal(18,2), migs.avg_total_user_cost) AS [avg_total_user_,cost], migs.avg_user_impact,
			OBJECT_NAME(mid.[object_id]) AS [Table Name], p.rows AS [Table Rows]
			FROM sys.dm_db_missing_index_group_stats AS migs WITH (NOLOCK)
			INNER JOIN sys.dm_db_missing_index_groups AS mig WITH (NOLOCK)
			ON migs.group_handle = mig.index_group_handle
			INNER JOIN sys.dm_db_missing_index_details AS mid WITH (NOLOCK)
			ON mig.index_handle = mid.index_handle
			INNER JOIN sys.partitions AS p WITH (NOLOCK)
			ON p.[object_id] = mid.[object_id]
			WHERE mid.database_id = DB_ID()
			AND p.index_id < 2 
			ORDER BY index_advantage DESC OPTION (RECOMPILE);", "Database: Missing Indexes"),
                (@"SELECT SCHEMA_NAME(o.[schema_id]) AS [Schema Name], 
			OBJECT_NAME(s.[object_id]) AS [Table Name],
			i.name AS [Index Name], i.index_id, 
			i.is_disabled, i.is_hypothetical, i.has_filter, i.fill_factor,
			s.user_updates AS [Total Writes], s.user_seeks + s.user_scans + s.user_lookups AS [Total Reads],
			s.user_updates - (s.user_seeks + s.user_scans + s.user_lookups) AS [Difference]
			FROM sys.dm_db_index_usage_stats AS s WITH (NOLOCK)
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON s.[object_id] = i.[object_id]
			AND i.index_id = s.index_id
			INNER JOIN sys.objects AS o WITH (NOLOCK)
			ON i.[object_id] = o.[object_id]
			WHERE OBJECTPROPERTY(s.[object_id],'IsUserTable') = 1
			AND s.database_id = DB_ID()
			AND s.user_updates > (s.user_seeks + s.user_scans + s.user_lookups)
			AND i.index_id > 1 AND i.[type_desc] = N'NONCLUSTERED'
			AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.is_unique = 0
			ORDER BY [Difference] DESC, [Total Writes] DESC, [Total Reads] ASC OPTION (RECOMPILE);", "Database: Possible Bad NonClustered Indexes"),
                (@"SELECT o.[name] AS [Object Name], o.[object_id], o.[type_desc], s.[name] AS [Statistics Name], 
			s.stats_id, s.no_recompute, s.auto_created, s.is_incremental, s.is_temporary,
			sp.modification_counter, sp.[rows], sp.rows_sampled, sp.last_updated
			FROM sys.objects AS o WITH (NOLOCK)
			INNER JOIN sys.stats AS s WITH (NOLOCK)
			ON s.object_id = o.object_id
			CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
			WHERE o.[type_desc] NOT IN (N'SYSTEM_TABLE', N'INTERNAL_TABLE')
			AND sp.modification_counter > 0
			ORDER BY sp.modification_counter DESC, o.name OPTION (RECOMPILE);", "Database: Frequently Modified Indexes and Statics"),
                (@"SELECT DB_NAME(ps.database_id) AS [Database Name], SCHEMA_NAME(o.[schema_id]) AS [Schema Name],
			OBJECT_NAME(ps.object_id) AS [Object Name], i.[name] AS [Index Name], ps.index_id, ps.index_type_desc, 
			CAST(ps.avg_fragmentation_in_percent AS DECIMAL (15,3)) AS [Avg Fragmentation in Pct], 
			ps.fragment_count, ps.page_count, i.fill_factor, i.has_filter, i.filter_definition, i.[allow_page_locks]
			FROM sys.dm_db_index_physical_stats(DB_ID(),NULL, NULL, NULL , N'LIMITED') AS ps
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON ps.[object_id] = i.[object_id] 
			AND ps.index_id = i.index_id
			INNER JOIN sys.objects AS o WITH (NOLOCK)
			ON i.[object_id] = o.[object_id]
			WHERE ps.database_id = DB_ID()
			AND ps.page_count > 2500
			ORDER BY ps.avg_fragmentation_in_percent DESC OPTION (RECOMPILE);", "Database: Index Fragmentation"),
                (@"SELECT SCHEMA_NAME(o.schema_id) + N'.' + o.[name] AS [Object Name], o.[type_desc] AS [Object Type],
			i.[name] AS [Index Name], STATS_DATE(i.[object_id], i.index_id) AS [Statistics Date], 
			s.auto_created, s.no_recompute, s.user_created, s.is_incremental, s.is_temporary, 
			sp.persisted_sample_percent, 
			(sp.rows_sampled * 100)/NULLIF(sp.rows, 0) AS [Actual Sample Percent], sp.modification_counter,
			st.row_count, st.used_page_count
			FROM sys.objects AS o WITH (NOLOCK)
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON o.[object_id] = i.[object_id]
			INNER JOIN sys.stats AS s WITH (NOLOCK)
			ON i.[object_id] = s.[object_id] 
			AND i.index_id = s.stats_id
			INNER JOIN sys.dm_db_partition_stats AS st WITH (NOLOCK)
			ON o.[object_id] = st.[object_id]
			AND i.[index_id] = st.[index_id]
			CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
			WHERE o.[type] IN ('U', 'V')
			AND st.row_count > 0
			ORDER BY STATS_DATE(i.[object_id], i.index_id) DESC OPTION (RECOMPILE);", "Database: Statistics Last Updated"),
                (@"SELECT TOP(50) OBJECT_NAME(qt.objectid, dbid) AS [SP Name],
			(qs.total_logical_reads + qs.total_logical_writes) /qs.execution_count AS [Avg IO], qs.execution_count AS [Execution Count],
			SUBSTRING(qt.[text],qs.statement_start_offset/2 + 1, 
				(CASE 
					WHEN qs.statement_end_offset = -1 
				 THEN LEN(CONVERT(nvarchar(max), qt.[text])) * 2 
					ELSE qs.statement_end_offset 
				 END - qs.statement_start_offset)/2 + 1) AS [Query Text]	
			FROM sys.dm_exec_query_stats AS qs WITH (NOLOCK)
			CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS qt
			WHERE qt.[dbid] = DB_ID()
			ORDER BY [Avg IO] DESC OPTION (RECOMPILE);", "Database: Top Statements by Average IO"),
                (@"SELECT
      		  DB_NAME() AS DatabaseName,
      		  pr.name AS [UserName],
      		  pr.type_desc AS UserType,
      		  dp.state_desc AS PermissionState,
      		  dp.permission_name AS PermissionName,
      		  CASE
            		WHEN class_desc = 'DATABASE' THEN DB_NAME()
            		WHEN class_desc = 'OBJECT_OR_COLUMN' THEN o.name
            		WHEN class_desc = 'SCHEMA' THEN SCHEMA_NAME(dp.major_id)
            		WHEN class_desc = 'DATABASE_PRINCIPAL' THEN dpname.name
            		WHEN class_desc = 'MESSAGE_TYPE' THEN mt.name
            		WHEN class_desc = 'SERVICE_CONTRACT' THEN sc.name
            		WHEN class_desc = 'SERVICE' THEN s.name
            		WHEN class_desc = 'REMOTE_SERVICE_BINDING' THEN b.name
            		WHEN class_desc = 'ROUTE' THEN r.name
            		WHEN class_desc = 'TYPE' THEN tt.name
            		ELSE N''
      		  END COLLATE SQL_Latin1_General_CP1_CI_AS AS ObjectName,
      		  CASE
            		WHEN class_desc = 'OBJECT_OR_COLUMN' THEN o.type_desc
            		ELSE class_desc COLLATE SQL_Latin1_General_CP1_CI_AS
      		  END AS ObjectType,
      		  N'USE ' + QUOTENAME(DB_NAME()) + N'; ' +
		CASE
      		  WHEN state_desc = N'GRANT_WITH_GRANT_OPTION' THEN N'GRANT '
      		  ELSE state_desc
		END + N' ' + permission_name + N' ON ' +
		CASE
      		  WHEN class_desc = 'OBJECT_OR_COLUMN' THEN 'OBJECT :: ' + QUOTENAME(OBJECT_SCHEMA_NAME(major_id)) + '.' + QUOTENAME(object_name(major_id))
      		  	+ CASE WHEN dp.minor_id > 0 THEN ' (' + QUOTENAME(COL_NAME(major_id, dp.minor_id)) + ')' ELSE '' END
      		  WHEN class_desc = 'SCHEMA' THEN 'SCHEMA :: ' + QUOTENAME(schema_name(major_id))
      		  WHEN class_desc = 'DATABASE' THEN 'DATABASE :: ' + QUOTENAME(DB_NAME())
      		  WHEN class_desc = 'TYPE' THEN 'TYPE :: ' + QUOTENAME(SCHEMA_NAME(tt.schema_id)) + '.' + QUOTENAME(tt.name)
      		  WHEN class_desc = 'DATABASE_PRINCIPAL' THEN 'USER :: ' + QUOTENAME(dpname.name)
      		  WHEN class_desc = 'MESSAGE_TYPE' THEN 'MESSAGE TYPE :: ' + QUOTENAME(mt.name)
      		  WHEN class_desc = 'SERVICE_CONTRACT' THEN 'CONTRACT :: ' + QUOTENAME(sc.name)
      		  WHEN class_desc = 'REMOTE_SERVICE_BINDING' THEN 'REMOTE SERVICE BINDING :: ' + QUOTENAME(b.name)
      		  WHEN class_desc = 'SERVICE' THEN 'SERVICE :: ' + QUOTENAME(s.name)
      		  WHEN class_desc = 'ROUTE' THEN 'ROUTE :: ' + QUOTENAME(r.name)
      		  WHEN class_desc = 'ASSEMBLY' THEN 'ASSEMBLY :: ' + QUOTENAME(a.name)
		END + N' TO ' + QUOTENAME(pr.name) +
		CASE
      		  WHEN state_desc = N'GRANT_WITH_GRANT_OPTION' THEN N' WITH GRANT OPTION'
		ELSE '' END
		COLLATE SQL_Latin1_General_CP1_CI_AS AS TsqlQuery
		FROM sys.database_permissions AS dp
		INNER JOIN sys.database_principals AS pr ON pr.principal_id = dp.grantee_principal_id
      		  AND dp.permission_name <> 'CONNECT'
		LEFT JOIN sys.database_principals AS dpname ON dpname.principal_id = dp.major_id
		LEFT JOIN sys.all_objects AS o ON o.object_id = dp.major_id
		LEFT JOIN sys.schemas AS ss ON ss.schema_id = dp.major_id
		LEFT JOIN sys.table_types AS tt ON tt.user_type_id = dp.major_id
		LEFT JOIN sys.service_message_types AS mt ON mt.message_type_id = dp.major_id
		LEFT JOIN sys.service_contracts AS sc on sc.service_contract_id = dp.major_id
		LEFT JOIN sys.remote_service_bindings AS b ON b.remote_service_binding_id = dp.major_id
		LEFT JOIN sys.services AS s ON s.service_id = dp.major_id
		LEFT JOIN sys.routes AS r ON r.route_id = dp.major_id
		LEFT JOIN sys.assemblies AS a ON a.assembly_id = dp.major_id
		WHERE pr.name <> 'dbo'", "Database: Database Permissions")
            };

            // The outer loop is per query, so the database list is fetched again for every query:
            // with the ten queries here, two servers and five user databases each, that is 20 list
            // queries and 100 section queries.
            foreach (var section in sections)
            {
                Verbose_Out("CreateDatabaseSectionNew - " + section.sectionName);

                DataTable combinedTable = null;

                for (int i = 0; i < GLOBALVARIABLES.SERVERLIST.Count; i++)
                {
                    // Same rule as the instance section: only servers that passed the connection
                    // test are queried.
                    if (i >= GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST.Count || !GLOBALVARIABLES.SERVERCONNECTIONSUCCESSLIST[i]) continue;

                    string thisServer = GLOBALVARIABLES.SERVERLIST[i];
                    // The list of databases is read through master on the current server.
                    string serverConn = BuildConnectionString(thisServer, "master", GLOBALVARIABLES.ENCRYPT);

                    // database_id above 4 leaves out the system databases master, tempdb, model
                    // and msdb, and only ONLINE databases are listed, so offline or restoring ones
                    // get no queries.
                    DataSet dbList = GetTableData(@"SELECT name, database_id, create_date
			FROM sys.databases
			where database_id>4
			and state_desc='ONLINE'
			order by 1", serverConn);

                    // If the list cannot be read, the whole server is skipped for this query only;
                    // the next query tries it again.
                    if (dbList?.Tables == null || dbList.Tables.Count == 0 || dbList.Tables[0] == null)
                    {
                        Verbose_Out("ERROR in CreateDatabaseSectionNew - sqlGetUserDatabases (" + thisServer + ")");
                        continue;
                    }

                    foreach (DataRow dbRow in dbList.Tables[0].Rows)
                    {
                        // Column 0 is name, per the column order of the list query above.
                        string thisDatabase = dbRow[0].ToString();
                        // Only the database part of the connection string changes between
                        // iterations.
                        string thisConn = BuildConnectionString(thisServer, thisDatabase, GLOBALVARIABLES.ENCRYPT);

                        DataSet sqlResults = GetTableData(section.query, thisConn);

                        // A failure in one database skips only that database, so a permission or
                        // version error in one database does not hide the results from the others.
                        if (sqlResults?.Tables == null || sqlResults.Tables.Count == 0 || sqlResults.Tables[0] == null)
                        {
                            Verbose_Out("ERROR in CreateDatabaseSectionNew - " + section.sectionName + " (" + thisServer + " - " + thisDatabase + ")");
                            continue;
                        }

                        // Rows are tagged only with the server; queries that need the database
                        // name return it as one of their own columns.
                        DataTable thisServerDbTable = sqlResults.Tables[0];
                        // Tag each row with its originating server
                        thisServerDbTable.Columns.Add("Server", typeof(string)).SetOrdinal(0);
                        foreach (DataRow dr in thisServerDbTable.Rows)
                        {
                            dr["Server"] = thisServer;
                        }

                        if (combinedTable == null)
                        {
                            // The first database table that arrives becomes the accumulator for
                            // all servers and databases of this query.
                            combinedTable = thisServerDbTable;
                        }
                        else
                        {
                            combinedTable.Merge(thisServerDbTable);
                        }
                    }
                }

                if (combinedTable != null)
                {
                    // Same two-key sort as the instance section: rows group by server and then by
                    // the first column the query returns, such as database_name for the scoped
                    // configuration query.
                    string sortExpression = "[" + combinedTable.Columns[0].ColumnName + "] ASC";
                    if (combinedTable.Columns.Count > 1)
                    {
                        sortExpression += ", [" + combinedTable.Columns[1].ColumnName + "] ASC";
                    }
                    DataView dv = combinedTable.DefaultView;
                    dv.Sort = sortExpression;
                    // A sorted copy; the merged table itself stays in arrival order.
                    var finalTable = dv.ToTable();

                    // Keep a single-server report identical in shape to the original layout
                    if (!multiServer)
                    {
                        // For a single server the column is removed, so these blocks show only the
                        // query's own columns.
                        finalTable.Columns.Remove("Server");
                    }

                    htmlOutput += ConvertDataTableToHTML(finalTable, section.sectionName, section.query);
                }
                else
                {
                    // No server or database produced a table for this query.
                    htmlOutput += "ERROR in CreateDatabaseSectionNew - " + section.sectionName;
                }
            }

            Verbose_Out("CreateDatabaseSectionNew - Returning HTML");

            return htmlOutput;
        }

        /// <summary>
        /// Runs one query on its own new connection and returns the first column of the first row
        /// as text; the connection is disposed when the method returns.
        /// </summary>
        public static string GetSingleData(string sqlCommand, string connectionString)
        {
            try
            {
                DataSet resultDataSet = new DataSet();
                using SqlConnection connection = new SqlConnection(connectionString);
                using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                {
                    // A newly created connection is always closed at this point, so Open always
                    // runs.
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }

                    DataTable newDataTable = new DataTable();

                    // Only the first result set is read into the table.
                    newDataTable.Load(command.ExecuteReader());

                    resultDataSet.Tables.Add(newDataTable);
                }
                // A SQL NULL becomes an empty string; a result with no rows throws here, and the
                // catch below turns that into null, just like any connection or query error.
                return resultDataSet.Tables[0].Rows[0][0].ToString();
            }
            catch (Exception ex)
            {
                Verbose_Out($"GetSingleData Error: {ex.Message}");
                // Callers get null instead of an exception and must handle the missing value
                // themselves.
                return null;
            }
        }
        /// <summary>
        /// Same pattern as GetSingleData, but returns a DataSet whose only table holds the whole
        /// first result set, or null on any failure; the section builders test for that null before
        /// reading Tables[0].
        /// </summary>
        public static DataSet GetTableData(string sqlCommand, string connectionString)
        {
            try
            {
                DataSet resultDataSet = new DataSet();
                using SqlConnection connection = new SqlConnection(connectionString);
                using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }

                    DataTable newDataTable = new DataTable();

                    // Load reads every row before the reader and connection are disposed, so the
                    // returned table needs no open connection.
                    newDataTable.Load(command.ExecuteReader());

                    resultDataSet.Tables.Add(newDataTable);
                }
                return resultDataSet;
            }
            catch (Exception ex)
            {
                Verbose_Out($"GetTableData Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Executes the given T-SQL ONCE PER SERVER in serverListString and merges all results into one DataSet
        /// with a ServerName column prepended.
        /// </summary>
        public static DataSet GetTableDataForServerList(string sqlCommand, string serverListString, string database = "master", string encrypt = "false")
        {
            // The returned DataSet is never null: if every server fails it simply holds no tables.
            DataSet combinedDataSet = new DataSet();
            DataTable combinedTable = null;

			// Parsing is cached per exact input text, so "a,b" and "a, b" are parsed and stored
			// separately; entries are never removed.
			if (!_parsedServerListCache.TryGetValue(serverListString, out var serverList))
            {
                // Unlike SetApplicationArgs, both commas and semicolons separate servers here, so
                // "srv1; srv2,srv3" becomes srv1, srv2 and srv3.
                serverList = serverListString
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
                _parsedServerListCache[serverListString] = serverList;
            }

            foreach (var server in serverList)
            {
                // The same database and encrypt values apply to every server in the list.
                string serverConn = BuildConnectionString(server, database, encrypt);

                try
                {
                    using SqlConnection connection = new SqlConnection(serverConn);
                    using SqlCommand command = new SqlCommand(sqlCommand, connection);
                    // Each server gets its own connection, opened and disposed within one pass of
                    // the loop.
                    command.Connection.Open();

                    DataTable thisDataTable = new DataTable();
                    thisDataTable.Load(command.ExecuteReader());

                    // The tag column is named ServerName here, unlike the Server column that the
                    // section builders add.
                    thisDataTable.Columns.Add("ServerName", typeof(string)).SetOrdinal(0);
                    foreach (DataRow dr in thisDataTable.Rows)
                    {
                        dr["ServerName"] = server;
                    }

                    if (combinedTable == null)
                    {
                        combinedTable = thisDataTable;
                        // The first successful server's table is renamed and becomes the
                        // accumulator.
                        combinedTable.TableName = "CombinedResults";
                    }
                    else
                    {
                        // Merge appends the later server's rows and adds any columns the
                        // accumulated table lacks.
                        combinedTable.Merge(thisDataTable);
                    }
                }
                catch (Exception ex)
                {
                    // A failing server is logged and skipped; the remaining servers still
                    // contribute their rows.
                    Verbose_Out($"GetTableDataForServerList Error ({server}): {ex.Message}");
                }
            }

            if (combinedTable != null)
            {
                combinedDataSet.Tables.Add(combinedTable);
            }

            return combinedDataSet;
        }

        /// <summary>
        /// Renders one query result as a collapsible button followed by its content div; the page
        /// script opens whichever element directly follows a button, so the two must stay adjacent.
        /// </summary>
        public static string ConvertDataTableToHTML(DataTable dt, string description, string txtsql = "")
        {
            int numberOfRows = dt.Rows.Count;
            int rowCounterValue = 0;
            string htmlOutput = "";

			// Built once and used by both the table branch and the empty branch.
			string TSQLICONHTML = BuildTsqlIconHTML(txtsql);

			if (dt.Rows.Count > 0)
			{
				// The button text ends with the row count in brackets, for example "Instance: SQL
				// Backup (12)".
				htmlOutput += "<button class='collapsible'>" + description + " (" + dt.Rows.Count.ToString() + ")";
				// The icon sits inside the button; its click handler stops the event, so copying
				// the query does not also open or close the section.
				htmlOutput += "&nbsp;&nbsp;&nbsp;" + TSQLICONHTML;
				htmlOutput += "</button>";

				htmlOutput += "<div class='content'>";
				htmlOutput += "<table>";

				//write column headers
				htmlOutput += "<tr class='header'>";
				for (int i = 0; i < dt.Columns.Count; i++)
				{
					// Column names and cell values are HTML-encoded, so markup or ampersands in
					// the data show as text.
					htmlOutput += "<td>" + WebUtility.HtmlEncode(dt.Columns[i].ColumnName) + "</td>";
				}
				htmlOutput += "</tr>";

				//write data rows alternating back and white
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					// Rows get the class d0 or d1 in turn, starting with d0 for the first data
					// row.
					htmlOutput += "<tr class=" + ("d" + rowCounterValue) + ">";
					for (int j = 0; j < dt.Columns.Count; j++)
					{
						// Each value goes through ToString, so NULL cells show as empty and dates
						// follow the host culture's format.
						htmlOutput += "<td>" + WebUtility.HtmlEncode(dt.Rows[i][j].ToString()) + "</td>";
					}
					htmlOutput += "</tr>";
					rowCounterValue = (rowCounterValue == 0) ? 1 : 0;
				}

				htmlOutput += "</table></div></br>";
			}
			else
			{
				// An empty result keeps the block and its query icon but shows a note instead of a
				// table, and the button shows no count.
				htmlOutput += "<button class='collapsible'>" + description;
				htmlOutput += "&nbsp;&nbsp;&nbsp;" + TSQLICONHTML;
				htmlOutput += "</button>";

				htmlOutput += "<div class='content'>";
				htmlOutput += "Query Successful, No Records Available";
				htmlOutput += "</div></br>";
			}

			return htmlOutput;
        }

		/// <summary>
		/// Returns the image tag for the query icon; with no query text it has no data-tsql
		/// attribute and no click handler, so the page script neither sets its tooltip nor copies
		/// anything.
		/// </summary>
		private static string BuildTsqlIconHTML(string txtsql)
		{
			// The icon is drawn inline as an SVG data URI, so it shows wherever the report is opened.
			string iconSrc = "data:image/svg+xml,%3Csvg xmlns=%22http://www.w3.org/2000/svg%22 viewBox=%220 0 20 20%22%3E%3Crect width=%2220%22 height=%2220%22 rx=%223%22 fill=%22white%22/%3E%3Ctext x=%2210%22 y=%2213%22 font-family=%22monospace%22 font-size=%227%22 font-weight=%22bold%22 text-anchor=%22middle%22 fill=%22%23204C7D%22%3ESQL%3C/text%3E%3C/svg%3E";

			if (string.IsNullOrWhiteSpace(txtsql))
            {
                return "<img src='" + iconSrc + "' width='20' height='20' alt='tsql'>";
            }

			// Encoding turns quotes, angle brackets and ampersands into entities, so the query
			// fits inside the single-quoted attribute; the browser decodes them when the script
			// reads the attribute, so the clipboard and tooltip get the original text.
			string encodedTsql = WebUtility.HtmlEncode(txtsql.Trim());
            return "<img src='" + iconSrc + "' width='20' height='20' alt='tsql' style='cursor: copy;' data-tsql='" + encodedTsql + "' onclick='copyTsqlToClipboard(event, this)'>";
		}

		/// <summary>
		/// Writes the finished page to a new file in the report directory beside the program,
		/// naming the file after the monitored servers and the current time.
		/// </summary>
		public static void GenerateHtmlReport(string HTMLReport)
        {

            // Getting app's current directory
            string appCurrentDirectory = System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]);

            //Create results directory beneath our current directory if it doesn't exist
            appCurrentDirectory = appCurrentDirectory + GLOBALVARIABLES.DEFAULTREPORTDIR;
            // The directory path is built by plain string concatenation with DEFAULTREPORTDIR,
            // with no separator added; CreateDirectory does nothing if the directory already
            // exists, so every run can call it.
            System.IO.Directory.CreateDirectory(appCurrentDirectory);

            // which server(s) were monitored?
            var thisServerList = GLOBALVARIABLES.SERVERLIST != null && GLOBALVARIABLES.SERVERLIST.Count > 0
                ? GLOBALVARIABLES.SERVERLIST
                : new List<string> { GLOBALVARIABLES.SERVERNAME };

            // Each name has slashes, backslashes and commas turned into underscores, CleanInput
            // strips the rest, and the names are joined with underscores: "srvA\SQL01" and
            // "srvB,1433" give "srvA_SQL01_srvB_1433". When SERVERLIST is empty, SERVERNAME is
            // used instead.
            string reportServerNames = string.Join("_", thisServerList
                .Select(s => CleanInput(s.Replace('/', '_').Replace('\\', '_').Replace(',', '_'))));

            // Write out HTML Report
            StreamWriter outputfile = new StreamWriter(appCurrentDirectory + @"\SQLTempo_" + reportServerNames + "_" + DateTime.Now.ToString("MMddyy_hhmmss") + ".html");
            // The file name above ends with the time as MMddyy_hhmmss, where hh is a 12-hour hour;
            // the whole page is written in one call, then flushed and closed.
            outputfile.Write(HTMLReport);
            outputfile.Flush();
            outputfile.Close();
            outputfile.Dispose();

        }

        /// <summary>
        /// Keeps only word characters, dots, @ and hyphens, so "srv:1 prod" becomes "srv1prod". The
        /// 1.5-second limit bounds the regex run, and a timeout returns an empty string, which
        /// leaves that server's part of the file name blank.
        /// </summary>
        public static string CleanInput(string strIn)
        {
            // Replace invalid characters with empty strings.
            try
            {
                return Regex.Replace(strIn, @"[^\w\.@-]", String.Empty, RegexOptions.None, TimeSpan.FromSeconds(1.5));
            }
            // If we timeout when replacing invalid characters, 
            // we should return Empty.
            catch (RegexMatchTimeoutException)
            {
                return String.Empty;
            }
        }
    }
}
