using System.Collections.Generic;
using System.Configuration;

namespace FirmUpdate
{
    /// <summary>
    /// The program's settings, read from the appSettings of its config file (App.config) by
    /// LoadParams, which MainForm calls before any of them is read.
    /// </summary>
    public class ApplicationParams
    {
        private static ApplicationParams instance = new ApplicationParams();

        public static ApplicationParams GetInstance()
        {
            return instance;
        }

        /// <summary>Port names in grid order, separated by ';'; an empty entry leaves a gap.</summary>
        public string ComsLayout { get; private set; }
        public List<string> ExclusiveCom { get; private set; }
        public int LineCount { get; private set; }
        public int ItemWidth { get; private set; }
        public int ItemHeight { get; private set; }
        public string TestCaseConfigFile { get; private set; }

        public void LoadParams()
        {
            var s = ConfigurationManager.AppSettings;
            ComsLayout = s["ComsLayout"] ?? "";
            ExclusiveCom = new List<string>((s["ExclusiveCom"] ?? "").Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            LineCount = int.Parse(s["LineCount"] ?? "4");
            ItemWidth = int.Parse(s["ItemWidth"] ?? "220");
            ItemHeight = int.Parse(s["ItemHeight"] ?? "160");
            TestCaseConfigFile = s["TestCaseConfigFile"] ?? "TestCases.xml";
        }
    }
}
