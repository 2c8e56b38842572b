/*
 * Tests of the DNS recovery library through its jobs, joined as the hosting service joins them:
 * the service stand-in, one DNSRecoveryMessageInfo and a UCSDNSRecovery.ini written where
 * INISystem.INIFileFolderPath points. The cases share the INI, PATH and the console, so they all
 * stand in this one class, whose tests xunit runs one at a time. Only localhost, IP literals,
 * no..such.host (fails inside the C library) and over-long names are looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;
using Xunit;

namespace lorrevia.com.UCS.Common.Tests
{
    /// <summary>
    /// xunit builds a new instance for each case, so every case gets its own console writer and
    /// service; the shared INI file, PATH and Console.Out are why these cases are kept in one
    /// class.
    /// </summary>
    public class DNSRecoveryTests
    {
        /// <summary>
        /// This pattern matches only the socket error code these cases expect from no..such.host,
        /// so that name is retried; the default pattern does not match it, which gives the "1010
        /// 1310" case with no retry.
        /// </summary>
        private const string c_SocketErrorPattern = "^(-131073)$";

        /// <summary>
        /// GetInstance reads UCSDNSRecovery.ini from INISystem.INIFileFolderPath, the program's
        /// base folder, so the tests write the file there.
        /// </summary>
        private static readonly string s_INIFilePath = Path.Combine(INISystem.INIFileFolderPath, "UCSDNSRecovery.ini");

        /// <summary>
        /// Every line the service writes through doWrite lands here, which lets doLoggedLines parse
        /// what a call logged.
        /// </summary>
        private StringWriter m_Console = new StringWriter();

        /// <summary>
        /// Only the stop-request case sets StopRequested; since each case has a new service, the
        /// flag does not carry over to other cases.
        /// </summary>
        private NTServiceBase4UCSGrandService m_Service = new NTServiceBase4UCSGrandService();

        public DNSRecoveryTests()
        {
            // Console.Out is process-wide, so each case points it at its own writer before it
            // runs.
            Console.SetOut(m_Console);
        }

        /// <summary>
        /// Writes the INI and drops the settings cached by an earlier case, so the next
        /// GetInstance reads this file.
        /// </summary>
        private static void doWriteINI(params string[] inLines)
        {
            // WriteAllLines replaces the whole file, so keys from an earlier case never carry over
            // and any key left out takes its default.
            File.WriteAllLines(s_INIFilePath, inLines);

            // If the private field is renamed, GetField returns null and SetValue throws
            // NullReferenceException, which fails every case at its first INI write.
            typeof(INIDNSRecovery).GetField("s_INIDNSRecovery", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// The message info for the mode in the INI, with the console cleared of message 9000.
        /// </summary>
        private DNSRecoveryMessageInfo doMessageInfo(CheckMethod.CheckFQDNTypeCode inCheckFQDNType = CheckMethod.CheckFQDNTypeCode.All)
        {
            DNSRecoveryMessageInfo aMessageInfo = new DNSRecoveryMessageInfo(m_Service, "TESTCASE", "Tests", INIDNSRecovery.GetInstance().RecoveryType, inCheckFQDNType);

            // The StringBuilder is cleared after the constructor, so doLoggedCodes sees only the
            // lines the call under test writes.
            m_Console.GetStringBuilder().Clear();

            return aMessageInfo;
        }

        private string[][] doLoggedLines()
        {
            // Each line has the five tab-separated fields from doWrite: level, submodule, owner
            // code, message code and text, so index 3 is the code and index 4 is the text.
            return m_Console.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(aLine => aLine.Split('\t')).ToArray();
        }

        private string doLoggedCodes()
        {
            // For example, three retried lookups that end in failure read "1000 1000 1000 1320".
            return string.Join(" ", doLoggedLines().Select(aFields => aFields[3]));
        }

        [Fact]
        public void GetIPAddress_ResolvesInRetryMode_AndGivesTheNameBackInOFF()
        {
            doWriteINI("RecoveryType=1");

            Assert.Equal("127.0.0.1", DNSRecovery.GetIPAddress(doMessageInfo(), "localhost"));

            // An empty console shows that a lookup that succeeds at once logs nothing.
            Assert.Equal(string.Empty, m_Console.ToString());

            DNSRecoveryMessageInfo aOFF = new DNSRecoveryMessageInfo(m_Service, "TESTCASE", "Tests", DNSRecoveryTypeCode.OFF, CheckMethod.CheckFQDNTypeCode.All);

            // With OFF, a name that cannot be resolved comes back unchanged instead of throwing.
            Assert.Equal("no..such.host", DNSRecovery.GetIPAddress(aOFF, "no..such.host"));
        }

        [Fact]
        public void ResolveFQDN_KeepsAnIPLiteral_AndResolvesAName()
        {
            doWriteINI("RecoveryType=1");

            DNSRecoveryMessageInfo aMessageInfo = doMessageInfo();

            // A lookup of ::1 would throw, as it has no IPv4 address.
            DNSRecoveryFQDN aLiteral = new DNSRecoveryFQDN(aMessageInfo, "::1");

            aLiteral.ResolveFQDN();

            DNSRecoveryFQDN aName = new DNSRecoveryFQDN(aMessageInfo, "localhost");

            aName.ResolveFQDN();

            Assert.Equal("::1", aLiteral.IPAddress);

            Assert.Equal("127.0.0.1", aName.IPAddress);
        }

        [Fact]
        public void ResolveURL_ReplacesTheHostName_AndLeavesAnIPHost()
        {
            doWriteINI("RecoveryType=1");

            DNSRecoveryMessageInfo aMessageInfo = doMessageInfo();

            // The string and Uri constructors must give the same result, with the user info, port,
            // path and query kept and only the host replaced.
            foreach (DNSRecoveryURL aURL in new[] { new DNSRecoveryURL(aMessageInfo, "http://user@localhost:8080/a?b=1"), new DNSRecoveryURL(aMessageInfo, new Uri("http://user@localhost:8080/a?b=1")) })
            {
                aURL.ResolveURL();

                Assert.Equal("http://user@127.0.0.1:8080/a?b=1", aURL.URL);

                Assert.Equal("localhost", aURL.HostName);

                Assert.Equal("127.0.0.1", aURL.IPAddress);
            }

            DNSRecoveryURL aIPHost = new DNSRecoveryURL(aMessageInfo, "http://192.0.2.1/a");

            aIPHost.ResolveURL();

            Assert.Equal("http://192.0.2.1/a", aIPHost.URL);

            // An IP host leaves HostName null and the URL unchanged.
            Assert.Null(aIPHost.HostName);

            Assert.Equal("192.0.2.1", aIPHost.IPAddress);
        }

        [Fact]
        public void WriteLogWarningMessage_AddsOneCSVLineToTheDailyFile_OnlyWithALogFolder()
        {
            string aLogFolderPath = Directory.CreateTempSubdirectory().FullName;

            doWriteINI("LogFolderPath=" + aLogFolderPath);

            // RecoveryType takes its default OFF, so message 9000 is not logged.
            doMessageInfo().WriteLogWarningMessage(1210, "localhost");

            // Single requires exactly one .log file in the folder, holding exactly one line.
            string[] aLines = File.ReadAllLines(Directory.GetFiles(aLogFolderPath, "*.log").Single());

            // Skip(1) leaves the first CSV field out of the comparison; the submodule is the
            // "Tests" given to the message info, followed by "/UCSDNSRecovery".
            Assert.Equal(new[] { "Warning", "Tests/UCSDNSRecovery", "TESTCASE", "1210", "DNS cache flushed while resolving localhost" }, aLines.Single().Split(',').Skip(1));

            doWriteINI("LogFolderPath=");

            doMessageInfo().WriteLogWarningMessage(1210, "localhost");

            // With an empty LogFolderPath, no log file may appear in the current folder either.
            Assert.Empty(Directory.GetFiles(Directory.GetCurrentDirectory(), "*.log"));

            Directory.Delete(aLogFolderPath, true);
        }

        [Fact]
        public void GetInstance_TakesDefaults_AndReadsAgainAfterALogFolderError()
        {
            // The empty MaximumRetryCount takes the default 50, and the keys that are left out
            // take theirs.
            doWriteINI("RecoveryType=2", "MaximumRetryCount=");

            INIDNSRecovery aDefaults = INIDNSRecovery.GetInstance();

            Assert.Equal(DNSRecoveryTypeCode.Flush, aDefaults.RecoveryType);

            Assert.Equal(50, aDefaults.MaximumRetryCount);

            Assert.Equal(1000, aDefaults.RetryIntervalMilliseconds);

            Assert.Equal("^(11001|11002|11003|11004)$", aDefaults.RetryErrorCodePattern);

            Assert.True(aDefaults.Flush1stOnly);

            Assert.False(aDefaults.RetryIPv4NotFound);

            Assert.Equal(string.Empty, aDefaults.LogFolderPath);

            doWriteINI("LogFolderPath=/no/such/folder");

            // A log folder that does not exist makes GetInstance throw UserException.
            Assert.Throws<UserException>(() => INIDNSRecovery.GetInstance());

            // The cache is not reset here, so the next read shows that the failed GetInstance kept
            // no settings.
            File.WriteAllLines(s_INIFilePath, new[] { "MaximumRetryCount=3" });

            Assert.Equal(3, INIDNSRecovery.GetInstance().MaximumRetryCount);
        }

        public static IEnumerable<object[]> ResolveErrors()
        {
            // With MaximumRetryCount=2, the matching pattern gives three 1000 lines, for the first
            // try and two retries, and then 1320.
            yield return new object[] { c_SocketErrorPattern, "no..such.host", "1000 1000 1000 1320" };

            yield return new object[] { "^(11001|11002|11003|11004)$", "no..such.host", "1010 1310" };

            // A 300-character name gives 1020 and then 1310, with no retry.
            yield return new object[] { "^(11001|11002|11003|11004)$", new string('a', 300), "1020 1310" };
        }

        [Theory]
        [MemberData(nameof(ResolveErrors))]
        public void GetIPAddress_RetriesOnlyMatchingSocketErrors_AndLogsTheGUIDItThrows(string inPattern, string inHostName, string inLoggedCodes)
        {
            // RetryIntervalMilliseconds=10 keeps the waits between retries short.
            doWriteINI("RecoveryType=1", "RetryErrorCodePattern=" + inPattern, "MaximumRetryCount=2", "RetryIntervalMilliseconds=10");

            DNSRecoveryException aException = Assert.Throws<DNSRecoveryException>(() => DNSRecovery.GetIPAddress(doMessageInfo(), inHostName));

            Assert.Equal(inLoggedCodes, doLoggedCodes());

            // The thrown message carries a GUID in square brackets, and the text of the last
            // logged line must end with the same bracketed GUID.
            string aGUID = Regex.Match(aException.Message, @"\[(.+)\]").Groups[1].Value;

            Assert.EndsWith("[" + aGUID + "]", doLoggedLines().Last()[4]);
        }

        [Theory]
        [InlineData("::1", CheckMethod.CheckFQDNTypeCode.All, false, "1110 1330")]
        [InlineData("localhost", CheckMethod.CheckFQDNTypeCode.Remote, true, "1100 1100 1100 1320")]
        public void GetIPAddress_WithNoUsableIPv4Address_ThrowsOrRetriesByRetryIPv4NotFound(string inHostName, CheckMethod.CheckFQDNTypeCode inCheckFQDNType, bool inRetryIPv4NotFound, string inLoggedCodes)
        {
            // bool.ToString gives "True" or "False", which bool.Parse accepts.
            doWriteINI("RecoveryType=1", "RetryIPv4NotFound=" + inRetryIPv4NotFound, "MaximumRetryCount=2", "RetryIntervalMilliseconds=10");

            Assert.Throws<DNSRecoveryException>(() => DNSRecovery.GetIPAddress(doMessageInfo(inCheckFQDNType), inHostName));

            Assert.Equal(inLoggedCodes, doLoggedCodes());
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 2)]
        public void GetIPAddress_InFlushMode_FlushesBeforeTheRetriesFlush1stOnlyAllows(bool inFlush1stOnly, int inFlushCount)
        {
            doWriteINI("RecoveryType=2", "RetryErrorCodePattern=" + c_SocketErrorPattern, "Flush1stOnly=" + inFlush1stOnly, "MaximumRetryCount=2", "RetryIntervalMilliseconds=10");

            Assert.Throws<DNSRecoveryException>(() => DNSRecovery.GetIPAddress(doMessageInfo(), "no..such.host"));

            // With Flush1stOnly, one 1210 line is logged; without it, two are logged, one before
            // each of the two retries.
            Assert.Equal(inFlushCount, doLoggedLines().Count(aFields => aFields[3] == "1210"));

            Assert.EndsWith("1320", doLoggedCodes());
        }

        [Fact]
        public void GetIPAddress_InFlushMode_ThrowsWhenTheFlushFails()
        {
            string aFolderPath = Directory.CreateTempSubdirectory().FullName;

            string aCmdPath = Path.Combine(aFolderPath, "cmd");

            File.WriteAllText(aCmdPath, "#!/bin/sh\nexit 3\n");

            File.SetUnixFileMode(aCmdPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            string aPATH = Environment.GetEnvironmentVariable("PATH");

            // The script named cmd is placed first on PATH, so the flush starts it and gets exit
            // code 3.
            Environment.SetEnvironmentVariable("PATH", aFolderPath + ":" + aPATH);

            try
            {
                doWriteINI("RecoveryType=2", "RetryErrorCodePattern=" + c_SocketErrorPattern, "MaximumRetryCount=2", "RetryIntervalMilliseconds=10");

                Assert.Throws<DNSRecoveryException>(() => DNSRecovery.GetIPAddress(doMessageInfo(), "no..such.host"));

                // After two failed lookups, 1200 records the failed flush and 1310 ends the call,
                // with no third lookup.
                Assert.Equal("1000 1000 1200 1310", doLoggedCodes());

                Assert.StartsWith("DNS flush failed with exit code 3 ", doLoggedLines()[2][4]);
            }
            finally
            {
                // PATH is process-wide, so it is restored even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", aPATH);

                Directory.Delete(aFolderPath, true);
            }
        }

        [Fact]
        public void GetIPAddress_OnAStopRequest_GivesTheNameBackWithoutALookup()
        {
            doWriteINI("RecoveryType=1");

            DNSRecoveryMessageInfo aMessageInfo = doMessageInfo();

            // The flag is set after doMessageInfo, so the message info is built normally and only
            // the lookup sees the stop request.
            m_Service.StopRequested = true;

            Assert.Equal("no..such.host", DNSRecovery.GetIPAddress(aMessageInfo, "no..such.host"));

            Assert.Equal(string.Empty, m_Console.ToString());
        }
    }
}
