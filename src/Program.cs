/*
 * Runs a console monitor that reads its settings and up to ten file paths from an INI file in the
 * working directory, then checks each path in an endless loop. For every file, Main calls a set of
 * timeout wrappers in turn: does the directory exist, does the file exist, can 16 bytes be read,
 * can a fixed text be written. It turns each FileTestResult into a log entry. Each wrapper runs
 * its check on a new thread that fills a shared FileTestResult, waits with Join and aborts the
 * thread once the timeout passes. Failures print in red and, like the start-up settings, are
 * appended as semicolon-separated lines to the file in fiLog, which Log needs set before its first
 * call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;

namespace FileAccessTester
{
    class Program
    {
        /// <summary>
        /// Log target shared by every Log call. Main sets it from the INI before the first
        /// LogMessage, so it is never read while null on the normal path.
        /// </summary>
        private static FileInfo fiLog;

        /// <summary>
        /// Win32 INI reader: copies the value of key in section into retVal, or def when the file,
        /// section or key is missing. At most size characters including the terminator are copied,
        /// so values here are cut to fit 100 characters.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Reads settings, lists the configured files, then repeats the checks until the process is
        /// stopped. The closing key prompt is reached only when no file is configured or start-up
        /// throws.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.DarkGreen;
                Console.WriteLine("########################################");
                Console.WriteLine("#   Rentetec Software Systeme GmbH   #");
                Console.WriteLine("#        FileAccessTester  v1.1        #");
                Console.WriteLine("########################################");
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;

                ConsoleOut("Settings init", false);
                // The relative name is resolved against the working directory. A missing INI is
                // only reported; every lookup then falls back to its default.
                FileInfo fiSettings = new FileInfo("FileAccessTester.ini");
                if (fiSettings.Exists)
                    ConsoleOut("Settings INI found", false);
                else
                    ConsoleOut("Settings INI not found", true);

                var strLogFile = new StringBuilder(100);
                // With no LogFile entry the log is log.csv in the working directory.
                GetPrivateProfileString("Settings", "LogFile", "log.csv", strLogFile, 100, fiSettings.FullName);
                Program.fiLog = new FileInfo(strLogFile.ToString());
                ConsoleOut("Log file:  " + fiLog.FullName, false);

                int nInterval = 2;
                var strInterval = new StringBuilder(100);
                GetPrivateProfileString("Settings", "Interval", "2", strInterval, 100, fiSettings.FullName);
                // When the text does not parse, TryParse writes 0 into the out variable, so the
                // preset value is set again; a timeout of 0 would fail every check at once.
                if (!Int32.TryParse(strInterval.ToString(), out nInterval))
                    nInterval = 2;
                ConsoleOut("Interval:  " + nInterval.ToString() + " seconds", false);

                int nTimeout = 60;
                var strTimeOut = new StringBuilder(100);
                GetPrivateProfileString("Settings", "TimeOut", "60", strTimeOut, 100, fiSettings.FullName);
                if (!Int32.TryParse(strTimeOut.ToString(), out nTimeout))
                    nTimeout = 60;
                ConsoleOut("TimeOut:   " + nTimeout.ToString() + " seconds", false);

                // TimeLimit is the slowest read or write, in seconds, that is still accepted. For
                // example, with 1 a read taking 1.5 seconds is logged as an error even though it
                // succeeded.
                int nTimeLimit = 1;
                var strTimeLimit = new StringBuilder(100);
                GetPrivateProfileString("Settings", "TimeLimit", "1", strTimeLimit, 100, fiSettings.FullName);
                if (!Int32.TryParse(strTimeLimit.ToString(), out nTimeLimit))
                    nTimeLimit = 1;
                ConsoleOut("TimeLimit: " + nTimeLimit.ToString() + " seconds", false);

                // These are passed a null FileInfo, so their log lines leave the file column
                // empty.
                LogMessage(null, "======================================");
                LogMessage(null, "Interval: " + nInterval.ToString());
                LogMessage(null, "TimeOut: " + nTimeout.ToString());
                LogMessage(null, "TimeLimit: " + nTimeLimit.ToString());

                var fiFiles = new List<FileInfo>();
                // Keys File1 to File10 are read independently, so gaps are allowed: a missing
                // File3 does not stop File4. An empty default means absent keys add nothing, so at
                // most ten files are watched.
                for (int cFile = 1; cFile <= 10; cFile++)
                {
                    var strKey = "File" + cFile.ToString();
                    var strPath = new StringBuilder(100);
                    GetPrivateProfileString("Files", strKey, "", strPath, 100, fiSettings.FullName);
                    var cPath = strPath.ToString();
                    if (cPath.Length > 0)
                    {
                        var fiFile = new FileInfo(cPath);
                        fiFiles.Add(fiFile);
                    }
                }

                {
                    // Numbering restarts at 1 here and counts only the paths that were found, not
                    // the key numbers; a file under File4 after a gap at File3 is listed as File
                    // 3.
                    int cFile = 0;
                    foreach (var fiFile in fiFiles)
                    {
                        cFile++;
                        var strMessage = "File " + cFile.ToString() + ": " + fiFile.FullName;
                        ConsoleOut(strMessage, false);
                        LogMessage(null, strMessage);
                    }
                }

                Thread.Sleep(3000);

                LogMessage(null, "Testing started");
                ConsoleOut("Testing started", false);

                // With an empty list the loop is skipped and the program goes straight to the exit
                // prompt.
                if (fiFiles.Count > 0)
                {
                    // Never ends by itself. Each pass can take up to four timeouts per file
                    // (directory, existence, read, write) plus the interval sleep.
                    while (true)
                    {
                        foreach (var fiFile in fiFiles)
                        {
                            try
                            {
                                ConsoleOut("Testing: " + fiFile.FullName, false);

                                {
                                    // The timeout is given in seconds and turned into milliseconds
                                    // for Join, so 60 becomes 60000.
                                    var rdDir = DirectoryExistsTimeout(fiFile.Directory.FullName, nTimeout * 1000);
                                    if (rdDir.Timeout)
                                    {
                                        LogError(fiFile, "DirectroyExists timeout");
                                        // A missing or unreachable directory skips the file and
                                        // write checks for this file on this pass.
                                        continue;
                                    }
                                    if (!rdDir.Exists)
                                    {
                                        LogError(fiFile, "Directory not exists");
                                        continue;
                                    }
                                }

                                {
                                    // The read test runs only when the file is known to exist. The
                                    // write test below runs in every case, because FileMode.Create
                                    // makes the file anew.
                                    var rdFile = FileExistsTimeout(fiFile.FullName, nTimeout * 1000);
                                    if (rdFile.Timeout)
                                    {
                                        LogError(fiFile, "FileExists timeout");
                                    }
                                    else if (!rdFile.Exists)
                                    {
                                        LogError(fiFile, "File not exists");
                                    }
                                    else
                                    {
                                        var rdRead = FileReadTestTimeout(fiFile.FullName, nTimeout * 1000);
                                        if (rdRead.Timeout)
                                        {
                                            LogError(fiFile, "Read test timeout (" + rdRead.LastAction + ")");
                                        }
                                        else if (rdRead.Exception != null)
                                        {
                                            // Exact type equality is used, so subclasses such as
                                            // DirectoryNotFoundException or PathTooLongException,
                                            // though they are IOExceptions, fall through to the
                                            // generic message with their own type name.
                                            var tException = rdRead.Exception.GetType();
                                            if (tException == typeof(FileNotFoundException))
                                                LogError(fiFile, "File not found on read test");
                                            else if (tException == typeof(UnauthorizedAccessException))
                                                LogError(fiFile, "Unauthorized access on read test");
                                            else if (tException == typeof(IOException))
                                                LogError(fiFile, "IO excpetion on read test");
                                            else
                                                LogError(fiFile, "Undefined exception " + tException.Name + " on read test (" + rdRead.Exception.Message + ")");
                                        }
                                        else if (!rdRead.Success)
                                        {
                                            LogError(fiFile, "Read test failed (Without exception?)");
                                        }
                                        else if (rdRead.Duration > TimeSpan.FromSeconds(nTimeLimit))
                                        {
                                            // Reached only for a successful read, so Duration
                                            // holds the measured time rather than the MaxValue
                                            // preset. For example, 1530 ms gives 1.53 and prints
                                            // as 1.5.
                                            var dDuration = rdRead.Duration.TotalMilliseconds / 1000;
                                            LogError(fiFile, "Read test lasted " + dDuration.ToString("F1") + " seconds");
                                        }
                                    }
                                }

                                {
                                    // Replaces the file's contents with the 16-byte ASCII text
                                    // written by FileWriteTestThread, so every watched file ends
                                    // each pass holding only that text.
                                    var rdWrite = FileWriteTestTimeout(fiFile.FullName, nTimeout * 1000);
                                    if (rdWrite.Timeout)
                                    {
                                        LogError(fiFile, "Write test timeout (" + rdWrite.LastAction + ")");
                                    }
                                    else if (rdWrite.Exception != null)
                                    {
                                        var tException = rdWrite.Exception.GetType();
                                        if (tException == typeof(FileNotFoundException))
                                            LogError(fiFile, "File not found on write test");
                                        else if (tException == typeof(UnauthorizedAccessException))
                                            LogError(fiFile, "Unauthorized access on write test");
                                        else if (tException == typeof(IOException))
                                            LogError(fiFile, "IO excpetion on write test");
                                        else
                                            LogError(fiFile, "Undefined exception " + tException.Name + " on write test (" + rdWrite.Exception.Message + ")");
                                    }
                                    else if (!rdWrite.Success)
                                    {
                                        LogError(fiFile, "Write Test failed (Without exception?)");
                                    }
                                    else if (rdWrite.Duration > TimeSpan.FromSeconds(nTimeLimit))
                                    {
                                        var dDuration = rdWrite.Duration.TotalMilliseconds / 1000;
                                        LogError(fiFile, "Write test lasted " + dDuration.ToString("F1") + " seconds");
                                    }
                                }
                            }
                            catch (Exception throwEx)
                            {
                                // Catches anything thrown outside the wrappers, such as a
                                // Directory property that throws for a bad path. The file is
                                // logged and the loop moves to the next file.
                                LogError(fiFile, "Undefined exception " + throwEx.GetType().Name + " on check (" + throwEx.Message + ")");
                            }
                        }
                        // The pause comes after a full pass, so with Interval 2 passes start 2
                        // seconds plus the time the checks took apart, not at a fixed period.
                        Thread.Sleep(nInterval * 1000);
                    }
                }
                else
                    ConsoleOut("No files defines", false);
            }
            catch (Exception ex)
            {
                // Start-up failures are shown and also written to error.txt in the working
                // directory, overwriting any earlier one, as type name, full type name and message
                // on three lines.
                var tEx = ex.GetType();
                var cEx = tEx.Name + "\r\n";
                cEx += tEx.FullName + "\r\n";
                cEx += ex.Message;
                ConsoleOut(cEx, true);
                File.WriteAllText("error.txt", cEx);
            }
            // Keeps the console window open so the last message can be read.
            ConsoleOut("Press any key to exit", false);
            Console.ReadKey();
        }

        private static void LogError(FileInfo fileInfo, string cMessage)
        {
            Log(fileInfo, cMessage, true);
        }
        private static void LogMessage(FileInfo fileInfo, string cMessage)
        {
            Log(fileInfo, cMessage, false);
        }

        /// <summary>
        /// Errors are echoed in red to the console; plain messages go only to the file. A failure
        /// to write the log is reported on the console and swallowed, so the monitoring loop keeps
        /// running.
        /// </summary>
        private static void Log(FileInfo fileInfo, string cMessage, bool bError)
        {
            if (bError)
                ConsoleOut(cMessage, true);

            try
            {
                // Line layout: date;time;"file path";"message", with the path field empty when
                // fileInfo is null. Quotes inside the message are not escaped.
                string cLog = DateTime.Now.ToString("dd.MM.yyyy") + ";"
                    + DateTime.Now.ToString("HH:mm:ss") + ";";
                if (fileInfo != null)
                {
                    cLog += '"' + fileInfo.FullName + '"';
                }
                cLog += ";";
                cLog += '"' + cMessage + '"';
                cLog += "\r\n";
                // ASCII encoding turns every non-ASCII character in paths or messages into '?'.
                var data = Encoding.ASCII.GetBytes(cLog);

                // The log is opened fresh for each entry with FileShare.None. Another program
                // holding it open makes this throw, and the entry is lost to the catch below.
                FileStream fsLog = new FileStream(fiLog.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                using (fsLog)
                {
                    // OpenOrCreate starts at position 0, so the seek to the end is what makes each
                    // write an append instead of overwriting the start of the file.
                    fsLog.Seek(0, SeekOrigin.End);
                    fsLog.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                ConsoleOut("Error on writing log file!", true);
                ConsoleOut(ex.GetType().Name + " " + ex.Message, true);
            }
        }

        /// <summary>
        /// Prefixes the time of day and restores the previous foreground colour, so a red error
        /// line does not change the colour of later output.
        /// </summary>
        private static void ConsoleOut(string cOut, bool bError)
        {
            string cTime = DateTime.Now.ToString("HH:mm:ss");
            var ConColor = Console.ForegroundColor;
            if (bError)
                Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(cTime + ": " + cOut);
            Console.ForegroundColor = ConColor;
        }


        #region TimeOut Tests

        /// <summary>
        /// Success stays false here; Main reads only Timeout and Exists. On a timeout Exists keeps
        /// its preset false, and Main tests Timeout first.
        /// </summary>
        public static FileTestResult DirectoryExistsTimeout(string cDirPath, int nTimeout)
        {
            FileTestResult result = new FileTestResult();
            result.Success = false;
            result.Exists = false;
            result.Duration = TimeSpan.MaxValue;
            result.Timeout = false;
            result.LastAction = "";

            // The lambda captures result, so the worker writes Exists straight into the object
            // this method returns.
            var thRun = new ThreadStart(() => {
                result.Exists = Directory.Exists(cDirPath);
            });
            var thWork = new Thread(thRun);
            thWork.Start();

            // Join returns false when the worker is still running after nTimeout milliseconds, for
            // example when a network share does not answer.
            bool bComplete = thWork.Join(nTimeout);
            if (!bComplete)
            {
                // The hung thread is asked to end, and the result is marked as timed out without
                // waiting for it to stop.
                thWork.Abort();
                result.Success = false;
                result.Timeout = true;
            } 
            
            return result;
        }

        public static FileTestResult FileExistsTimeout(string cFilePath, int nTimeout)
        {
            FileTestResult result = new FileTestResult();
            result.Success = false;
            result.Exists = false;
            result.Duration = TimeSpan.MaxValue;
            result.Timeout = false;
            result.LastAction = "";

            var thRun = new ThreadStart(() => {
                result.Exists = File.Exists(cFilePath);
            });
            var thWork = new Thread(thRun);
            thWork.Start();

            bool bComplete = thWork.Join(nTimeout);
            if (!bComplete)
            {
                thWork.Abort();
                result.Success = false;
                result.Timeout = true;
            } 
            
            return result;
        }

        /// <summary>
        /// Unlike the existence checks, the worker may publish an open FileStream into result. This
        /// method closes it after the Join, so a read that timed out does not leave the file locked
        /// for the next pass.
        /// </summary>
        public static FileTestResult FileReadTestTimeout(string cFilePath, int nTimeout)
        {
            FileTestResult result = new FileTestResult();
            result.Success = false;
            result.Duration = TimeSpan.MaxValue;
            result.Timeout = false;
            result.LastAction = "";

            var thRun = new ThreadStart(() => {
                FileReadTestThread(cFilePath, result);
            });
            var thWork = new Thread(thRun);
            thWork.Start();

            bool bComplete = thWork.Join(nTimeout);
            if (!bComplete)
            {
                thWork.Abort();
                result.Success = false;
                result.Timeout = true;
            }
            // After a normal finish the worker has already closed the stream and set it back to
            // null, so only streams left by a timeout or by an exception thrown after the open
            // reach this close.
            if (result.FileStream != null)
                result.FileStream.Close();
            
            return result;
        }

        /// <summary>
        /// Measures the time from before the open to after the close. LastAction names the step in
        /// progress, so a timeout message can say which step hung, for example Read test timeout
        /// (Open).
        /// </summary>
        public static void FileReadTestThread(string cFilePath, FileTestResult result)
        {
            result.Success = false;
            result.LastAction = "";

            try
            {
                var tsStart = DateTime.Now;

                result.LastAction = "Open";
                // FileShare.None makes the open fail with an IOException whenever any other handle
                // to the file is open, so the test also detects files in use.
                var fsFile = File.Open(cFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
                result.FileStream = fsFile;

                result.LastAction = "Calc";
                // At most the first 16 bytes are read; an empty file gives a zero-length read and
                // still counts as success.
                long nLen = fsFile.Length;
                if (nLen > 16)
                    nLen = 16;

                result.LastAction = "Read";
                var datBuff = new Byte[nLen];
                fsFile.Read(datBuff, 0, (int)nLen);

                result.LastAction = "Close";
                // Closing and clearing FileStream before Success is set tells the caller there is
                // nothing left to close.
                fsFile.Close();
                result.FileStream = null;

                var tsEnd = DateTime.Now;
                result.Success = true;
                result.Duration = (tsEnd - tsStart);
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                // An abort deferred while the open blocked arrives after the caller looked for
                // the stream, so the worker closes what it published itself.
                if (result.FileStream != null)
                    result.FileStream.Close();
            }
        }

        /// <summary>
        /// Same thread, Join and abort pattern as FileReadTestTimeout, including closing a stream
        /// the worker left published after a timeout.
        /// </summary>
        public static FileTestResult FileWriteTestTimeout(string cFilePath, int nTimeout)
        {
            FileTestResult result = new FileTestResult();
            result.Success = false;
            result.Duration = TimeSpan.MaxValue;
            result.Timeout = false;
            result.LastAction = "";

            var thRun = new ThreadStart(() => {
                FileWriteTestThread(cFilePath, result);
            });
            var thWork = new Thread(thRun);
            thWork.Start();

            bool bComplete = thWork.Join(nTimeout);
            if (!bComplete)
            {
                thWork.Abort();
                result.Success = false;
                result.Timeout = true;
            }
            if (result.FileStream != null)
                result.FileStream.Close();
            
            return result;
        }

        public static void FileWriteTestThread(string cFilePath, FileTestResult result)
        {
            result.Success = false;
            result.LastAction = "";

            try
            {
                var tsStart = DateTime.Now;

                result.LastAction = "Open";
                // FileMode.Create truncates an existing file or creates a missing one. ReadWrite
                // access with FileShare.None fails while any other handle to the file is open.
                var fsFile = File.Open(cFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                result.FileStream = fsFile;

                result.LastAction = "Write";
                var datWrite = Encoding.ASCII.GetBytes("FileAccessTester");
                fsFile.Write(datWrite, 0, datWrite.Length);

                result.LastAction = "Close";
                fsFile.Close();
                result.FileStream = null;

                result.Success = true;

                var tsEnd = DateTime.Now;
                result.Success = true;
                result.Duration = (tsEnd - tsStart);
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                if (result.FileStream != null)
                    result.FileStream.Close();
            }
        }

        #endregion
    }

    #region Support Classes

    /// <summary>
    /// Plain public fields that a worker thread writes and the calling thread reads after Join
    /// returns; there is no locking.
    /// </summary>
    public class FileTestResult
    {
        public bool Success;
        public bool Exists;
        public TimeSpan Duration;
        /// <summary>
        /// Set only by the caller when Join runs out of time. Main tests it before every other
        /// field.
        /// </summary>
        public bool Timeout;
        public String LastAction;
        public Exception Exception;
        /// <summary>
        /// Holds the open stream between the open and the close, so whichever thread sees it
        /// non-null can close it.
        /// </summary>
        public FileStream FileStream;
    }
    
    #endregion
}
