/*
 * Runs the built program end to end, one test per behaviour. Each test starts a ProgramRun in its
 * own temporary folder, with INI text or with none, and polls the console output, log.csv or a
 * target file until a condition holds. It then checks the shown settings, the log lines and the
 * files left behind. INI paths are relative, but the program reports them as full paths inside the
 * run folder, so the expected values are built with PathOf. The using block kills the process and
 * deletes the folder, so no test sees another's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FileAccessTester.Tests
{
    public class ProgramTests
    {
        // The end of a log line for a file: ...;"path";"message"
        private static string LogEntry(string strPath, string strMessage)
        {
            // For example, LogEntry("/tmp/r/a.txt", "File not exists") gives ;"/tmp/r/a.txt";"File
            // not exists". That matches the path and message columns of a log line and leaves its
            // date and time unchecked.
            return ";\"" + strPath + "\";\"" + strMessage + "\"";
        }

        [Fact]
        public void SettingsAndFileListAreShownAndLogged()
        {
            using (var run = new ProgramRun())
            {
                // The keys skip File2, yet b.txt is expected as File 2, so files are numbered in
                // listing order, not by key number.
                run.Start("[Settings]\r\nInterval=3\r\nTimeOut=7\r\nTimeLimit=5\r\n[Files]\r\nFile1=a.txt\r\nFile3=b.txt\r\n");
                // The settings lines are logged before this entry, so waiting for it makes the log
                // checks below stable.
                run.WaitFor(() => run.Log.Contains("Testing started"));

                Assert.Contains("Interval:  3 seconds", run.Output);
                Assert.Contains("TimeOut:   7 seconds", run.Output);
                Assert.Contains("TimeLimit: 5 seconds", run.Output);
                Assert.Contains("File 1: " + run.PathOf("a.txt"), run.Output);
                Assert.Contains("File 2: " + run.PathOf("b.txt"), run.Output);

                var strLines = run.Log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Each line holds a date, a time, an optional quoted path and a quoted message.
                // RemoveEmptyEntries drops the empty piece after the final CRLF.
                Assert.All(strLines, strLine => Assert.Matches(@"^\d\d\.\d\d\.\d{4};\d\d:\d\d:\d\d;(""[^""]+"")?;""[^""]*""$", strLine));
                // Lines that concern no file have an empty path column, hence the ";;".
                Assert.Contains(strLines, strLine => strLine.EndsWith(";;\"Interval: 3\""));
                Assert.Contains(strLines, strLine => strLine.EndsWith(";;\"TimeOut: 7\""));
                Assert.Contains(strLines, strLine => strLine.EndsWith(";;\"TimeLimit: 5\""));
                Assert.Contains(strLines, strLine => strLine.EndsWith(";;\"File 2: " + run.PathOf("b.txt") + "\""));
            }
        }

        [Fact]
        public void GoodFilePassesARoundAndIsRewritten()
        {
            using (var run = new ProgramRun())
            {
                var strGood = run.PathOf("good.txt");
                File.WriteAllText(strGood, "older and longer content");
                run.Start("[Settings]\r\nInterval=1\r\n[Files]\r\nFile1=good.txt\r\n");
                // The second "Testing:" line shows that the first round is over.
                run.WaitFor(() => Regex.Matches(run.Output, "Testing: " + Regex.Escape(strGood)).Count >= 2);

                // No entry carries this path, so both read and write passed.
                Assert.DoesNotContain("\"" + strGood + "\"", run.Log);
                // The new text is shorter than the old, so any leftover tail would show that the
                // file was overwritten but not truncated.
                Assert.Equal("FileAccessTester", File.ReadAllText(strGood));
            }
        }

        [Fact]
        public void ErrorPathsAreLoggedForTheirFile()
        {
            using (var run = new ProgramRun())
            {
                Directory.CreateDirectory(run.PathOf("folder"));
                // Three failures at once: the parent folder is missing, the file is missing, and
                // the path is a folder.
                run.Start("[Settings]\r\nInterval=1\r\n[Files]\r\nFile1=nodir/a.txt\r\nFile2=missing.txt\r\nFile3=folder\r\n");
                // The folder is listed last, so its message means the other two have already been
                // logged.
                run.WaitFor(() => run.Log.Contains("Unauthorized access on write test"));

                Assert.Contains(LogEntry(run.PathOf("nodir/a.txt"), "Directory not exists"), run.Log);
                // A missing folder is reported, not created.
                Assert.False(Directory.Exists(run.PathOf("nodir")));
                Assert.Contains(LogEntry(run.PathOf("missing.txt"), "File not exists"), run.Log);
                // A missing file, unlike a missing folder, is created by the write test.
                Assert.Equal("FileAccessTester", File.ReadAllText(run.PathOf("missing.txt")));
                Assert.Contains(LogEntry(run.PathOf("folder"), "Unauthorized access on write test"), run.Log);
            }
        }

        [Fact]
        public void HangingOpenTimesOutAndTheRoundGoesOn()
        {
            using (var run = new ProgramRun())
            {
                // Opening a named pipe for reading blocks until a writer comes, as a hung share does.
                var prFifo = Process.Start("mkfifo", "\"" + run.PathOf("pipe") + "\"");
                prFifo.WaitForExit();
                // Exit code 0 confirms that the pipe exists before the program tries to open it.
                Assert.Equal(0, prFifo.ExitCode);
                // With TimeOut=1 the open on the pipe is abandoned after about a second. after.txt
                // then getting its text shows that the round moved on.
                run.Start("[Settings]\r\nTimeOut=1\r\n[Files]\r\nFile1=pipe\r\nFile2=after.txt\r\n");
                run.WaitFor(() => run.ReadOrEmpty("after.txt") == "FileAccessTester");

                Assert.Contains(LogEntry(run.PathOf("pipe"), "Read test timeout (Open)"), run.Log);
            }
        }

        [Fact]
        public void StepsOverTheTimeLimitAreLogged()
        {
            using (var run = new ProgramRun())
            {
                var strFile = run.PathOf("slow.txt");
                File.WriteAllText(strFile, "content");
                // TimeLimit=0 makes every timed step exceed the limit, so both durations are
                // logged, each with one decimal.
                run.Start("[Settings]\r\nTimeLimit=0\r\n[Files]\r\nFile1=slow.txt\r\n");
                run.WaitFor(() => run.Log.Contains("Write test lasted"));

                Assert.Matches(";\"" + Regex.Escape(strFile) + "\";\"Read test lasted \\d+\\.\\d seconds\"", run.Log);
                Assert.Matches(";\"" + Regex.Escape(strFile) + "\";\"Write test lasted \\d+\\.\\d seconds\"", run.Log);
            }
        }

        [Fact]
        public void WithoutIniTheDefaultsAreShownAndNothingIsTested()
        {
            using (var run = new ProgramRun())
            {
                // No INI is written, so the program falls back to its defaults.
                run.Start(null);

                // The process ends by itself because its input was closed at start.
                Assert.True(run.WaitForExit(), "The program did not end by itself");
                var strOutput = run.Output;
                Assert.Contains("Settings INI not found", strOutput);
                Assert.Contains("Interval:  2 seconds", strOutput);
                Assert.Contains("TimeOut:   60 seconds", strOutput);
                Assert.Contains("TimeLimit: 1 seconds", strOutput);
                Assert.Contains("No files defines", strOutput);
                Assert.Contains("Press any key to exit", strOutput);
            }
        }

        [Fact]
        public void FailureAtStartIsWrittenToErrorTxt()
        {
            using (var run = new ProgramRun())
            {
                // An empty LogFile value makes the program fail before testing.
                run.Start("[Settings]\r\nLogFile=\r\n[Files]\r\nFile1=a.txt\r\n");
                // error.txt is written before "Press any key to exit", after which the run ends.
                Assert.True(run.WaitForExit(), "The program did not end by itself");

                // The message of this runtime for the empty path, which the program hits too.
                var strMessage = Assert.Throws<ArgumentException>(() => new FileInfo("")).Message;
                // error.txt holds the short type name, the full type name and the message, joined
                // by CRLF.
                Assert.Equal("ArgumentException\r\nSystem.ArgumentException\r\n" + strMessage, run.ReadOrEmpty("error.txt"));
            }
        }
    }
}
