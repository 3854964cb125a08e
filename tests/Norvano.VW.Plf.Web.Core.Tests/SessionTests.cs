/*
 * Checks session start, user info, preferences, quick-launch codes and instrumentation logging
 * against the running site. Session start answers a "$#$"-separated list whose fields shift with
 * whether device cookies, a user and a device file exist. Later requests read the state that start
 * kept for the client's cookies. Requests made with no session, or after an anonymous start,
 * answer the fixed InvalidSession text, and the instrumentation test reads the site's log file
 * under the fixture root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class SessionTests
    {
        /// <summary>
        /// The exact body of the invalid-session answer. The HTTP status is still 200, since
        /// SiteClient.Send asserts OK on every response.
        /// </summary>
        private const string InvalidSession = "[500,'Invalid session or unable to process user request, please re-login and try.']";
        private readonly SiteFixture _site;

        public SessionTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void SessionStartAnswersDeviceQuickLaunchStartupAndForcedActivity()
        {
            string[] alice = new SiteClient(_site).Start("alice").Split(new[] { "$#$" }, StringSplitOptions.None);
            // For alice the first seven fields run from the status and device flag through
            // start-up values ending in "True". The eighth is a GUID, and the last four name the
            // forced activity's component, activity and screen, plus an empty field.
            Assert.Equal(new[] { "[200]", "on", "qlon", "vwrt", "Norvano", "loginmode=form;remember=true", "True" }, alice.Take(7));
            Assert.True(Guid.TryParse(alice[7], out _));
            Assert.Equal(new[] { "Ledger", "glpost", "glpost_main", "" }, alice.Skip(8));

            // a known device: the cookies' encrypted address and MAC come back decrypted
            var device = new SiteClient(_site);
            var security = new PlfSecurityUtility();
            // Both cookies are encrypted with the same key string the other tests use. With them
            // present, the device flag is "off" and two extra fields follow it, carrying the
            // decrypted address and MAC.
            device.Cookies.Add(new Uri(_site.Url), new Cookie("CLIENT_IP", security.Encrypt("10.1.2.3", "a,b,c,d,e,f,g")));
            device.Cookies.Add(new Uri(_site.Url), new Cookie("CLIENT_MAC", security.Encrypt("AA-BB-CC", "a,b,c,d,e,f,g")));
            Assert.StartsWith("[200]$#$off$#$10.1.2.3$#$AA-BB-CC$#$qlon$#$", device.Start("alice"));

            // no device file for bob; an anonymous start has no device flag and no async request id
            Assert.StartsWith("[200]$#$off$#$qlon$#$", new SiteClient(_site).Start("bob"));
            // A start with no RVWRTQS_REQUSER ends with a False flag followed by five empty
            // fields.
            Assert.EndsWith("$#$False$#$$#$$#$$#$$#$", new SiteClient(_site).Start(null));
        }

        [Fact]
        public void RequestsWithoutSignedInUserAnswerInvalidSession()
        {
            Assert.Equal(InvalidSession, new SiteClient(_site).Get("RVWRTQS_CONTENT=bpc"));
            Assert.Equal(InvalidSession, new SiteClient(_site).Get("RVWRTQS_OPR=preference"));
            // A file request is refused with the same text when no session has been started at
            // all.
            Assert.Equal(InvalidSession, new SiteClient(_site).Get("RVWRTQS_OPR=file&RVWRTQS_REQTYPE=barcode&RVWRTQS_VAL=A1"));
            // A start without a user creates a session, but these requests still treat it as not
            // signed in.
            var anonymous = SiteClient.SignIn(_site, null);
            Assert.Equal(InvalidSession, anonymous.Get("RVWRTQS_OPR=file&RVWRTQS_REQTYPE=barcode&RVWRTQS_VAL=A1"));
            Assert.Equal(InvalidSession, anonymous.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=defaults"));
            Assert.Equal(InvalidSession, anonymous.Get("RVWRTQS_OPR=session&RVWRTQS_CONTENT=all"));
        }

        [Fact]
        public void UserInfoAnswersContextTokenTimeoutAndTicker()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            string all = alice.Get("RVWRTQS_OPR=session&RVWRTQS_CONTENT=all");
            // The expected value is computed with the cipher rather than written out, so the test
            // follows the key the site uses.
            string encryptedUser = new PlfSecurityUtility().Encrypt("alice", "USER_KEY_PLACEHOLDER");
            Assert.StartsWith("[200,['alice','Head Office','Sales Administrator','1','" + encryptedUser + "','','", all);
            // The apostrophe in the display name arrives backslash-escaped. The closing array
            // holds a 60000 ticker interval and its message text.
            Assert.Contains("','','1200000','2','SALESADMIN','English','','false','localhost','8090','datawizard', '', 'YWxpY2UtcHc=','Alice O\\\\'Neil', '', '0', '', 'True'],[60000,\"Quarter close: post all journals by Friday\"]]", all);
            // "meta" answers exactly the same text as "all".
            Assert.Equal(all, alice.Get("RVWRTQS_OPR=session&RVWRTQS_CONTENT=meta"));

            // "allpwd" also carries the password, both encrypted with a second key string and as
            // the value just before the 1200000 timeout.
            string allpwd = alice.Get("RVWRTQS_OPR=session&RVWRTQS_CONTENT=allpwd");
            Assert.Contains("','" + new PlfSecurityUtility().Encrypt("alice-pw", "PASSWORD_KEY_PLACEHOLDER") + "','", allpwd);
            Assert.Contains("','alice-pw','1200000'", allpwd);

            // bob has no ticker message of his own: the environment's
            Assert.EndsWith("[60000,\"Maintenance window on Sunday 02:00-04:00\"]]", SiteClient.SignIn(_site, "bob").Get("RVWRTQS_OPR=session&RVWRTQS_CONTENT=all"));
        }

        [Fact]
        public void PreferencesAnswerNamesAndUserValues()
        {
            string preferences = SiteClient.SignIn(_site, "bob").Get("RVWRTQS_OPR=preference");
            // The answer is two arrays: preference names first, then the user's values in the same
            // positions.
            Assert.StartsWith("[200,['DATEFORMAT','DATEDAYSTYLE','DATEMONTHSTYLE','DATEYEARSTYLE','DATESEPARATOR','TIMEFORMAT',", preferences);
            Assert.Contains(",'EXCELFORMAT','REPORTTARGETFRAME'],['mm-dd-yyyy','','','','-','hh:mm',':','','','','am','pm','','.',',','','", preferences);
            Assert.EndsWith("','','','1','','dialog']]", preferences);
        }

        [Fact]
        public void QuickLaunchDefaultsAreRememberedForTheUser()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            // The four values are activity, screen, a flag and component, in that order.
            Assert.Equal("[200,'soentry','soentry_main','false','salesorder']", alice.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=defaults"));
            // the context's quick-launch values are cleared; SCT_CR_QLACT_IL still gives them
            Assert.Equal("[200,'soentry','soentry_main','false','salesorder']", alice.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=defaults"));
            // A user with no defaults still gets status 200, with four empty strings.
            Assert.Equal("[200,'','','','']", SiteClient.SignIn(_site, "bob").Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=defaults"));
        }

        [Fact]
        public void QuickCodeAnswersActivityInsideTheUsersBpcListOnly()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            // A found code answers its component, activity, image and a boolean. The other two
            // outcomes are plain text, not bracketed: one for an activity outside the user's BPC
            // list, one for an unknown code.
            Assert.Equal("[200,'SalesOrder','soentry','order.png',false]", alice.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=ql&RVWRTQS_CODE=so"));
            Assert.Equal("Requested screen is not authorized to access.", alice.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=ql&RVWRTQS_CODE=SA"));
            Assert.Equal("Invalid quick launch code / data is not available, please contact support engineer.", alice.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=ql&RVWRTQS_CODE=SE"));

            // bob's list comes from the security object (no SCT_BPCLIST); his codes are everyone's
            var bob = SiteClient.SignIn(_site, "bob");
            Assert.Equal("[200,'Stock','stkenq','stock.png',true]", bob.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=ql&RVWRTQS_CODE=se"));
            Assert.Equal("Requested screen is not authorized to access.", bob.Get("RVWRTQS_OPR=preference&RVWRTQS_CONTENT=ql&RVWRTQS_CODE=jp"));
        }

        [Fact]
        public void InstrumentationWritesOneLineAMessage()
        {
            string key = Guid.NewGuid().ToString("N");
            // Two m elements in one posted i element must give two log lines sharing the key
            // attribute. The test uses that key to find its own lines among lines other requests
            // wrote.
            string answer = SiteClient.SignIn(_site, "alice").Post("RVWRTQS_OPR=instrument",
                "<i u='alice' r='SALESADMIN' ou='2' l='now' key='" + key + "'><m c='E01' sv='2' ds='Save failed'/><m c='I02' sv='0' ds='Saved'/></i>");
            Assert.Equal("200", answer);

            // The log sits under web/PlfLogs below the fixture root, and index 3 holds the
            // tab-separated column header.
            string[] log = File.ReadAllLines(Path.Combine(SiteFixture.Root, "web", "PlfLogs", "PlfSystem.log"));
            Assert.StartsWith("#MessageKey\t#UserName", log[3]);
            string[][] lines = log.Where(l => l.StartsWith(key)).Select(l => l.Split('\t')).ToArray();
            Assert.Equal(2, lines.Length);
            // After the key come user, role and ou. From the eighth column on come the message's
            // c, sv and ds, and the columns in between are not checked.
            Assert.Equal(new[] { "alice", "SALESADMIN", "2" }, lines[0].Skip(1).Take(3));
            Assert.Equal(new[] { "E01", "2", "Save failed" }, lines[0].Skip(7));
            Assert.Equal(new[] { "I02", "0", "Saved" }, lines[1].Skip(7));
        }
    }
}
