using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FileAccessTester.Tests
{
    /// <summary>
    /// One start of the built FileAccessTester.exe under mono in a fresh temporary folder, as a
    /// user starts it from the folder that holds the INI; killed and removed on Dispose.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        // Generous, as the machines are shared and the program pauses 3 s before testing.
        private static readonly TimeSpan tsWait = TimeSpan.FromSeconds(90);

        private readonly string strFolder;
        private readonly StringBuilder strOutput = new StringBuilder();
        private Process prMono;

        public ProgramRun()
        {
            strFolder = Path.Combine(Path.GetTempPath(), "FileAccessTester." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
        }

        public string PathOf(string strName)
        {
            return Path.Combine(strFolder, strName);
        }

        public void Start(string strIni)
        {
            if (strIni != null)
                File.WriteAllText(PathOf("FileAccessTester.ini"), strIni);
            var strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileAccessTester.exe");
            var psiMono = new ProcessStartInfo("mono", "\"" + strExe + "\"")
            {
                WorkingDirectory = strFolder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            prMono = Process.Start(psiMono);
            prMono.OutputDataReceived += (sender, e) => { lock (strOutput) strOutput.AppendLine(e.Data); };
            prMono.BeginOutputReadLine();
            // Closed at once, so that "Press any key to exit" does not wait for a key.
            prMono.StandardInput.Close();
        }

        public string Output
        {
            get { lock (strOutput) return strOutput.ToString(); }
        }

        public string Log
        {
            get { return ReadOrEmpty("log.csv"); }
        }

        public string ReadOrEmpty(string strName)
        {
            try
            {
                return File.ReadAllText(PathOf(strName));
            }
            catch (IOException)
            {
                // Not there yet, or held by the program at this moment.
                return "";
            }
        }

        /// <summary>Waits until bDone holds, and fails the test when it does not in time.</summary>
        public void WaitFor(Func<bool> bDone)
        {
            var swWait = Stopwatch.StartNew();
            while (!bDone())
            {
                Assert.True(swWait.Elapsed < tsWait, "Timed out; output so far:\n" + Output + "\nlog:\n" + Log);
                Thread.Sleep(200);
            }
        }

        public bool WaitForExit()
        {
            return prMono.WaitForExit((int)tsWait.TotalMilliseconds);
        }

        public void Dispose()
        {
            if (prMono != null)
            {
                if (!prMono.HasExited)
                    prMono.Kill();
                prMono.WaitForExit();
                prMono.Dispose();
            }
            Directory.Delete(strFolder, true);
        }
    }
}
