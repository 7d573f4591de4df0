using System;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using System.Xml;
using BelveNex.Constructs.v11;

namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// Where the server's files are, small readers and writers of them, and the fixed values the
    /// server shares (the minimum date, new IDs, the system agents).
    /// </summary>
    public class InfoManager
    {
        #region Constants
        /// <summary>
        /// Names a folder to use as ServerDatabaseFolder instead of the Data folder beside the executable.
        /// </summary>
        public const string SERVER_DATABASE_FOLDER_VARIABLE = "BPAS_SERVER_DATABASE_FOLDER";
        public const string HOLIDAY_FILENAME = "Holidays.xml";

        /// <summary>
        /// The virtual agents that the server resolves itself: default (workflow), triggered, condition,
        /// previous and all connected agents, and the built-in agents that run on the server.
        /// </summary>
        private static readonly string[] SYSTEM_AGENT_IDS = new string[]
        {
            WorkFlowAgentConstruct._ID,
            "{C1E0C335-CF54-42f0-AA90-BB2854E37E8A}",
            "{2C046FDD-97A9-4a79-B34F-0C7A97E9CE69}",
            "{AC557F76-ABFF-4860-9ED4-259CC8758C76}",
            "{EEF25965-316C-4a47-98F7-8D113F76333D}",
            TempBuiltInScriptAgentConstruct._ID,
            BPAMoveFilesAgentConstruct._ID,
            BPALogInOutAgentConstruct._ID,
            BPASelfProcessFileShrinkAgentConstruct._ID,
        };
        #endregion

        #region Properties
        /// <summary>
        /// The folder of the server's settings and logs, without a trailing separator: the folder that
        /// the BPAS_SERVER_DATABASE_FOLDER environment variable names, else Data beside the executable.
        /// </summary>
        public static string ServerDatabaseFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(SERVER_DATABASE_FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder))
                    folder = GetExePath() + "Data";

                return folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        public static string HolidayFile
        {
            get { return Path.Combine(ServerDatabaseFolder, HOLIDAY_FILENAME); }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The folder of the running program, ending with the directory separator.
        /// </summary>
        public static string GetExePath()
        {
            string location = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            return Path.GetDirectoryName(location) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The trimmed text of the first element of that name in the XML text, or an empty string when
        /// there is no such element or the text is not XML.
        /// </summary>
        public static string GetXmlElementValue(string XmlText, string ElementName)
        {
            try
            {
                XmlDocument theDocument = new XmlDocument();
                theDocument.LoadXml(XmlText);

                XmlNodeList theNodes = theDocument.GetElementsByTagName(ElementName);
                if (theNodes.Count > 0)
                    return theNodes[0].InnerText.Trim();
            }
            catch (XmlException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Appends the text to the file in the folder, after the header when FirstLine is set (which
        /// it then clears). A failed write is dropped, as these files are optional logs.
        /// </summary>
        public static void AppendLineToFile(string Folder, string FileName, string Line, ref bool FirstLine, string Header)
        {
            try
            {
                string path = Path.Combine(Folder.TrimEnd('\\', '/'), FileName);
                File.AppendAllText(path, FirstLine ? Header + Line : Line);
                FirstLine = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks a start or end that has not happened yet; the earliest date every data store keeps.
        /// </summary>
        public static DateTime GetMinDateTime()
        {
            return SqlDateTime.MinValue.Value;
        }

        public static bool IsVirtualAgentASystemAgent(string VirtualAgentID)
        {
            foreach (string theID in SYSTEM_AGENT_IDS)
            {
                if (string.Equals(theID, VirtualAgentID, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A new ID in the form the server's IDs take: braces, upper case.
        /// </summary>
        public static string NewGUID()
        {
            return Guid.NewGuid().ToString("B").ToUpper();
        }
        #endregion
    }
}
