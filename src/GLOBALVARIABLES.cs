/*
 * Static fields that hold process-wide settings any code can read or overwrite, with no locking.
 * The flags are stored as strings that default to "0" rather than as bools.
 */
using System.Collections.Generic;

namespace SQLTempo
{
    internal class GLOBALVARIABLES
    {
        public const string APPVERSION = "1.3.0"; // Set central application version

        public static string VERBOSE_FLAG = "0";
        public static string REPORTINSTANCE_FLAG = "0";
        public static string REPORTDATABASE_FLAG = "0";
        public static string WRITELOG_FLAG = "0";
        public static string SERVERNAME = "localhost";
        public static string SERVERSTRINGLIST = "localhost";
        /// <summary>
        /// SERVERLIST, SERVERVERSIONLIST and the success list each start with one entry, so index 0
        /// lines up across all three for the default localhost.
        /// </summary>
        public static List<string> SERVERLIST = new List<string> { "localhost" };
        public static List<string> SERVERVERSIONLIST = new List<string> { "Unknown" };

        //This is a boolean value that will be used to determine if the connection to the SQL Server is successful
        public static List<bool> SERVERCONNECTIONSUCCESSLIST = new List<bool> { false };

        public static string DATABASE = "master";
        public static string SERVERTIMEZONE = "";
        public static string ENCRYPT = "false";
        public static string CONNECTIONSTRING = "Data Source=@@SERVER@@;Initial Catalog=@@DATABASE@@;Encrypt=@@ENCRYPT@@;Integrated Security=True;";
        public static bool CONNECTIONSUCCESS = false;

        public static string DEFAULTREPORTDIR = @"\REPORTS";
        public static string HTMLDATABASE = "";
        public static string SQLUPTIME = "";
        public static string SQLVERSION = "";
        public static string SQLVERSIONMAJOR = "";
        public static string SQLVERSIONMAJORNAME = "";
    }
}
