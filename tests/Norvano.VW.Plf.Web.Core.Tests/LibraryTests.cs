/*
 * Exercises library classes directly, without the site: a text cipher's round trip, switching the
 * log mode, writing to a log file and the event log, the service executor's success and failure
 * answers, XML builder helpers, and filtering a BPC list by a mobile menu file. Each test builds
 * its own objects. The instrument test changes the process-wide log mode and an environment
 * variable. The mobile-menu test writes below the test binary's base directory and deletes that
 * folder at the end.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void EncryptedTextDecryptsWithTheKey()
        {
            var security = new PlfSecurityUtility();
            // The same key string goes to both Encrypt and Decrypt. The assertions check that the
            // ciphertext differs from the input and that non-ASCII characters survive the round
            // trip.
            string cypher = security.Encrypt("192.168.10.20", "a,b,c,d,e,f,g");
            Assert.NotEqual("192.168.10.20", cypher);
            Assert.Equal("192.168.10.20", security.Decrypt(cypher, "a,b,c,d,e,f,g"));
            Assert.Equal("Zürich Straße 5", security.Decrypt(security.Encrypt("Zürich Straße 5", "a,b,c,d,e,f,g"), "a,b,c,d,e,f,g"));
            // Empty input and a null key both answer string.Empty rather than throwing.
            Assert.Equal(string.Empty, security.Encrypt("", "a,b,c,d,e,f,g"));
            Assert.Equal(string.Empty, security.Decrypt(cypher, null));
        }

        [Fact]
        public void InstrumentLogModeFileAndEventLogWrites()
        {
            PlfInstrument.SetLogMode("File");
            Assert.Equal("File", PlfInstrument.GetLogMode());
            // After setting "console" the mode reads back as lower-case "file", so an unrecognised
            // mode is not stored as given.
            PlfInstrument.SetLogMode("console");
            Assert.Equal("file", PlfInstrument.GetLogMode());

            // A fresh GUID-named temp folder keeps lines from earlier runs out of the count below.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string logFile = Path.Combine(folder, "Plf.log");
            PlfInstrument.InternalWriteToLogFile(logFile, "first", "");
            PlfInstrument.InternalWriteToLogFile(logFile, "second", "");
            PlfInstrument.InternalWriteToLogFile(logFile, "", "");
            string[] lines = File.ReadAllLines(logFile);
            // Six lines: three header lines, a "#MessageKey" column-header line, then one line per
            // non-empty message. The third write, which is empty, adds no line.
            Assert.Equal(6, lines.Length);
            Assert.StartsWith("#MessageKey", lines[3]);
            Assert.Equal(new[] { "first", "second" }, lines.Skip(4));

            // MONO_EVENTLOG_TYPE points the event-log backend at a local folder, so the entry can
            // be read back. The GUID in the message lets Single find exactly this entry.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "events"));
            string message = "posted " + Guid.NewGuid();
            PlfInstrument.InternalWriteToEventLog("PlfTests", 7, message, 2);
            EventLogEntry entry = new EventLog("VirtualWorks").Entries.Cast<EventLogEntry>().Single(e => e.Message == message);
            // Severity 2 passed to InternalWriteToEventLog comes back as EventLogEntryType.Error.
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
            Assert.Equal("PlfTests", entry.Source);
            // This write is only checked for not throwing.
            PlfInstrument.InternalWriteToDebugWindow(message);
        }

        [Fact]
        public void ServiceExecutorRunsTheServiceOrAnswersItsFailure()
        {
            var executor = new PlfServiceExecutor();
            // Valid request XML with u='bob' yields a result document carrying that user and
            // msgcount 0. Line endings are normalised to the platform's NewLine before comparing.
            Assert.Equal("<trpi>\r\n  <rs>\r\n    <r user=\"bob\" msgcount=\"0\" />\r\n  </rs>\r\n</trpi>".Replace("\r\n", Environment.NewLine),
                         executor.ExecuteService("<trpi u='bob'/>", "ezwmscrsrfetche", "token"));
            // Input that is not XML still returns a string instead of throwing. That string holds
            // sv="5" and a ds description.
            Assert.Contains("sv=\"5\" ds=\"", executor.ExecuteService("not xml", "ezwmscrsrfetche", "token"));
        }

        [Fact]
        public void XmlHelpersBuildElementsAndAttributes()
        {
            var document = new XmlDocument();
            XmlElement root = CommonFuncs.AddXElement(document, "trpi", "text");
            CommonFuncs.AddXAttribute(root, "u", "alice");
            Assert.Equal("<trpi u=\"alice\">text</trpi>", document.OuterXml);

            var xdocument = new System.Xml.Linq.XDocument();
            var xroot = (System.Xml.Linq.XElement)CommonFuncs.AddXRooTElement(xdocument, "menu");
            CommonFuncs.AddXElement(CommonFuncs.AddXElement(xroot, "bpc"), "name", "Sales");
            CommonFuncs.AddXAttribute(xroot, "id", "1");
            // Adding the same attribute twice keeps the last value, so "id" reads "2". A missing
            // attribute reads as an empty string.
            CommonFuncs.AddXAttribute(xroot, "id", "2");
            Assert.Equal("2", CommonFuncs.GetAttributeValue(xroot, "id"));
            Assert.Equal(string.Empty, CommonFuncs.GetAttributeValue(xroot, "none"));
            // GetXElement finds "name" nested two levels below the root.
            Assert.Equal("Sales", CommonFuncs.GetXElement(xdocument, "name").Value);
        }

        [Fact]
        public void MobileMenuKeepsTheListedBpcsOnly()
        {
            var context = new PlfUserContext();
            var document = new XmlDocument();
            document.LoadXml("<BPCList><BPC ID='SAL'/><BPC ID='FIN'/><BPC ID='HR'/></BPCList>");
            XmlElement list = document.DocumentElement;

            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PLF_DATA", "mobiletest");
            Directory.CreateDirectory(folder);
            // The folder exists but has no MobileMenu.txt yet, so nothing is removed and all three
            // BPCs remain.
            context.ExcludeMobileMenuItems("mobiletest", ref list);
            Assert.Equal(3, list.ChildNodes.Count);

            // The file's first space-separated token is a comma list of BPC IDs. The trailing size
            // token is not part of the list, as the parsed items show.
            File.WriteAllText(Path.Combine(folder, "MobileMenu.txt"), "SAL,HR 480x800");
            var items = new ArrayList();
            context.returnMobileMenuList(Path.Combine(folder, "MobileMenu.txt"), ref items);
            Assert.Equal(new[] { "SAL", "HR" }, items.Cast<string>());
            // The list now holds SAL and HR, so FIN is removed from the element passed by ref and
            // the other BPCs keep their order.
            context.ExcludeMobileMenuItems("mobiletest", ref list);
            Assert.Equal("<BPCList><BPC ID=\"SAL\" /><BPC ID=\"HR\" /></BPCList>", list.OuterXml);
            Directory.Delete(folder, true);
        }
    }
}
