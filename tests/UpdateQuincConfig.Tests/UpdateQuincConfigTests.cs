/*
 * End-to-end tests of the UpdateQuincConfig program. Each test writes a shipped App.config, and
 * optionally a customer App.config.bak, into its own temporary folder. It then runs the program on
 * them as a child process and checks the merged App.config, the side copies and the log. Config,
 * Add and Endpoint build config text from raw strings. NewWorkDir records each folder so Dispose
 * can delete it, and Run fails the test if the program exits with a nonzero code. The tests pin
 * down the merge rules for appSettings, client endpoints and blank lines, and what is left behind
 * on success, on an unreadable .bak and when there is nothing to merge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace UpdateQuinCConfig.Tests
{
    /// <summary>
    /// Each test runs the built program as users do, "dotnet UpdateQuincConfig.dll config", in a
    /// fresh temporary working directory, and reads what it wrote there.
    /// </summary>
    public class UpdateQuincConfigTests : IDisposable
    {
        // The program's fixed log folder; on Linux and macOS it is one folder in the working directory.
        const string LogFolder = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";

        /// <summary>
        /// Every folder made by NewWorkDir, so Dispose can remove it; xUnit makes a new class
        /// instance per test, so this list holds one test's folders.
        /// </summary>
        readonly List<string> workDirs = new List<string>();

        public void Dispose()
        {
            foreach (var dir in workDirs)
            {
                // Recursive, because the program adds files to each directory and, on Linux and
                // macOS, the log folder too.
                Directory.Delete(dir, true);
            }
        }

        string NewWorkDir(string shipped, string bak)
        {
            string dir = Directory.CreateTempSubdirectory("UpdateQuincConfig").FullName;
            workDirs.Add(dir);
            File.WriteAllText(Path.Combine(dir, "App.config"), shipped);
            // A null bak leaves App.config.bak out, which is the case where the program must
            // change nothing.
            if (bak != null)
            {
                File.WriteAllText(Path.Combine(dir, "App.config.bak"), bak);
            }
            return dir;
        }

        static void Run(string dir, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            // The program's dll is looked for next to the test assembly; ArgumentList passes each
            // argument as one word without hand quoting.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateQuincConfig.dll"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(startInfo))
            {
                // Output is drained before waiting so that a full pipe cannot stall the child; its
                // text is not checked.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Exit code 0 is required even when the program logs an exception, as the broken
                // .bak case shows.
                Assert.Equal(0, process.ExitCode);
            }
        }

        static string Config(string settings, string endpoints)
        {
            // Lines end in \n, and settings and endpoints are inserted verbatim, so an empty
            // string gives an empty section.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" + settings +
                   "  </appSettings>\n  <system.serviceModel>\n    <client>\n" + endpoints +
                   "    </client>\n  </system.serviceModel>\n</configuration>\n";
        }

        static string Add(string key, string value)
        {
            return "    <add key=\"" + key + "\" value=\"" + value + "\" />\n";
        }

        static string Endpoint(string name, string address)
        {
            return "      <endpoint name=\"" + name + "\" address=\"" + address + "\" binding=\"basicHttpBinding\" contract=\"IService\" />\n";
        }

        static XDocument Merged(string dir)
        {
            return XDocument.Load(Path.Combine(dir, "App.config"));
        }

        static string LogText(string dir)
        {
            // Single fails the test unless exactly one log matches. Path.Combine returns LogFolder
            // itself when it is rooted, as on Windows.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(dir, LogFolder), "UpdateQuincConfig_*.log").Single());
        }

        [Fact]
        public void AppSettingsAreMergedByTheFixedRules()
        {
            // Customer values differ from the shipped ones for every shared key, so the output
            // shows which side won each key; Gone exists only here.
            string bak = Config(
                Add("Keep", "customer") + Add("Gone", "old") + Add("ServicePackNumber", "1") +
                Add("IsEDDM", "false") + Add("ftkplusliteinstallerurl", "customer-url") +
                Add("CloudUploadServiceUrl", "customer-cloud") + Add("maxviewersizeinmb", "5") +
                Add("LivePreviewCOA", "customer-preview"), "");
            string shipped = Config(
                "    <!-- shipped comment -->\n" + Add("Keep", "shipped") + Add("New", "fresh") +
                Add("ServicePackNumber", "2") + Add("IsEDDM", "true") + Add("ftkplusliteinstallerurl", "shipped-url") +
                Add("CloudUploadServiceUrl", "shipped-cloud") + Add("maxviewersizeinmb", "50") +
                Add("LivePreviewCOA", "shipped-preview") + Add("UsePDFTronForRedaction", "true"), "");
            string dir = NewWorkDir(shipped, bak);

            Run(dir, "App.config");

            XElement appSettings = Merged(dir).Descendants("appSettings").Single();
            // Expected in shipped order: Keep takes the customer value and Gone is dropped, while
            // New is added. The next four keys take shipped values. maxviewersizeinmb becomes 100
            // rather than 5 or 50, LivePreviewCOA keeps the customer value, and
            // UsePDFTronForRedaction is removed.
            Assert.Equal(
                new[]
                {
                    "Keep=customer", "New=fresh", "ServicePackNumber=2", "IsEDDM=true",
                    "ftkplusliteinstallerurl=shipped-url", "CloudUploadServiceUrl=shipped-cloud", "maxviewersizeinmb=100",
                    "LivePreviewCOA=customer-preview"
                },
                appSettings.Elements("add").Select(e => e.Attribute("key").Value + "=" + e.Attribute("value").Value));
            // Comments in the shipped appSettings survive the merge.
            Assert.Equal(" shipped comment ", appSettings.Nodes().OfType<XComment>().Single().Value);
        }

        [Fact]
        public void ShippedEndpointsWinAndCustomerOnlyEndpointsAreAdded()
        {
            string bak = Config("", Endpoint("Shared", "http://localhost/customer") + Endpoint("CustomerOnly", "http://localhost/mine"));
            string shipped = Config("", Endpoint("Shared", "http://localhost/shipped") + Endpoint("ShippedOnly", "http://localhost/new"));
            string dir = NewWorkDir(shipped, bak);

            Run(dir, "App.config");

            // Shared keeps the shipped address, ShippedOnly stays, and CustomerOnly is appended
            // after the shipped endpoints.
            Assert.Equal(
                new[] { "Shared=http://localhost/shipped", "ShippedOnly=http://localhost/new", "CustomerOnly=http://localhost/mine" },
                Merged(dir).Descendants("endpoint").Select(e => e.Attribute("name").Value + "=" + e.Attribute("address").Value));
        }

        [Fact]
        public void BlankLinesOfTheBakArePutBack()
        {
            string[] bakLines =
            {
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                "<configuration>",
                "",
                "  <appSettings>",
                "    <add key=\"A\" value=\"customer\" />",
                "",
                "",
                "    <add key=\"B\" value=\"2\" />",
                "  </appSettings>",
                "</configuration>"
            };
            // Shipped is the bak without its blank lines and with shipped values, so any blank
            // line or customer value in the output must come from the bak.
            string shipped = string.Join("\n", bakLines.Where(l => l != "")).Replace("customer", "shipped");
            // The second .bak has no declaration and starts with a blank line, which has no line to follow.
            foreach (string bak in new[] { string.Join("\n", bakLines), "\n" + string.Join("\n", bakLines.Skip(1)) })
            {
                string dir = NewWorkDir(shipped, bak);

                Run(dir, "App.config");

                // ReadAllLines drops a final newline. Both cases must give bakLines, so the second
                // bak's leading blank line is not written and the declaration comes from the
                // shipped file.
                Assert.Equal(bakLines, File.ReadAllLines(Path.Combine(dir, "App.config")));
            }
        }

        [Fact]
        public void CopiesAndLogAreKeptAndAnExceptionLeavesTheConfigAsItWas()
        {
            string bak = Config(Add("A", "customer"), "");
            string shipped = Config(Add("A", "shipped"), "");
            string dir = NewWorkDir(shipped, bak);

            Run(dir, "App.config");

            // App.config.new keeps the shipped text untouched, and the log folder gets copies of
            // both inputs as they were before the merge.
            Assert.Equal(shipped, File.ReadAllText(Path.Combine(dir, "App.config.new")));
            Assert.Equal(shipped, File.ReadAllText(Path.Combine(dir, LogFolder, "App.config")));
            Assert.Equal(bak, File.ReadAllText(Path.Combine(dir, LogFolder, "App.config.bak")));
            // mergedApp.config holds the same text as the new App.config.
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "App.config")), File.ReadAllText(Path.Combine(dir, "mergedApp.config")));
            Assert.Equal("customer", Merged(dir).Descendants("add").Single().Attribute("value").Value);
            string log = LogText(dir);
            Assert.Contains("Starting UpdateQuincConfig executing in new code", log);
            // The difference line gives the shipped value first, then the customer value, worded
            // exactly as the program writes it.
            Assert.Contains("AppSetting difference found Key: A value in trunk : shipped value in bak file customer.", log);

            // A .bak that is not XML makes the merge throw an XmlException.
            string broken = NewWorkDir(shipped, "not xml");

            Run(broken, "App.config");

            // App.config stays the shipped text and no mergedApp.config is written, while the
            // exception goes to the log.
            Assert.Equal(shipped, File.ReadAllText(Path.Combine(broken, "App.config")));
            Assert.False(File.Exists(Path.Combine(broken, "mergedApp.config")));
            Assert.Contains("Exception occured in ProcessXML: System.Xml.XmlException", LogText(broken));
        }

        [Fact]
        public void NothingIsWrittenWithoutAnArgumentOrWithoutTheBak()
        {
            string shipped = Config(Add("A", "shipped"), "");
            string dir = NewWorkDir(shipped, null);

            // The first run has no .bak, and the second has no config argument at all.
            Run(dir, "App.config");
            Run(dir);

            // Nothing but App.config is left in the folder, so neither run wrote copies, a merged
            // file or, where it would be made here, the log folder.
            Assert.Equal(new[] { "App.config" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
            Assert.Equal(shipped, File.ReadAllText(Path.Combine(dir, "App.config")));
        }
    }
}
