using System;
using System.IO;
// ReSharper disable EmptyGeneralCatchClause

namespace LoggingSystem {

    public static class Log {
        private static StreamWriter _writer;
        private static readonly string FilePath;
        private static FileInfo info;
        private static readonly object WriterLock = new object(); // one writer at a time across threads

        /// <summary>
        /// Runs once, on first use of Log. The folder is under the current working directory, which
        /// need not be the executable's folder.
        /// </summary>
        static Log() {

            // Create folder on the same directory for the log
            var localDir = Environment.CurrentDirectory + "\\log\\";
            if (!Directory.Exists(localDir)) {
                Directory.CreateDirectory(localDir);
            }

            // Create the file
            FilePath = localDir + "\\Dali-log.txt";
            if (!File.Exists(FilePath)) {
                File.Create(FilePath).Dispose();
                FileInfoAndSize(localDir);
            }
            // Size is checked only here at startup, so the log can grow past 1 MB during one
            // session.
            FileInfoAndSize(localDir);

            //Puts the "New dali session is starting..." on the start of the TXT file. Easier to read when
            //we start the app multiple times.
            StartingMessage();
        }

        private static void FileInfoAndSize(string localDir) {
            info = new FileInfo(FilePath);
            if (info.Length > 1048576) { // We compare if the size is 1MB = 1024*1024bytes
                // Gives one rotated file per local day.
                var rotatedPath = localDir + "Dali-log-" + DateTime.Now.ToString("dd-MM-yy") + ".txt";
                if (File.Exists(rotatedPath)) { // Already rotated today: keep both logs in the day's file
                    File.AppendAllText(rotatedPath, File.ReadAllText(FilePath));
                    File.Delete(FilePath);
                } else {
                    File.Move(FilePath, rotatedPath);
                }
            }
        }

        public static void StartingMessage() {
            try {
                lock (WriterLock)
                if (!IsFileLocked(info)) {
                    _writer = new StreamWriter(FilePath, true)
                    {
                        AutoFlush = true
                    };
                    _writer.WriteLine("*******************************\n*  New Dali Section started  *\n*     "
                                    + DateTime.Now.ToString("dd/MM/yy HH:mm:ss") + "       *"
                                    + "\n*******************************");
                    _writer.Close();
                    _writer.Dispose();
                }
            }
            catch (Exception) {}
        }

        public static void WriteLine(string s){
            // All exceptions are swallowed so logging never throws into the caller; a failed write
            // is lost.
            try {
                // The lock serialises threads in this process. A file held elsewhere makes the
                // message be dropped, not queued.
                lock (WriterLock)
                if (!IsFileLocked(info)) {
                    // The writer is opened and closed on every call so no handle is kept between
                    // writes.
                    _writer = new StreamWriter(FilePath, true)
                              {
                                  AutoFlush = true
                              };
                    string sDate = "[" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss") + "] ";
                    _writer.WriteLine(sDate + s);
                    _writer.Close();
                    _writer.Dispose();
                }
            }
            catch (Exception) {
                // ignored
            }
        }

        public static void WriteLine(Exception e) {
            try {
                lock (WriterLock)
                if (!IsFileLocked(info)) {
                    _writer = new StreamWriter(FilePath, true)
                    {
                        AutoFlush = true
                    };

                    string sDate = "[" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss") +"] ";
                    _writer.WriteLine(sDate + "Exception caught!: " + e.Message + "\nStacktrace: \n" + e.StackTrace);
                    _writer.Close();
                    _writer.Dispose();
                }
            }
            catch (Exception) {
                // ignored
            }
        }

        public static void WriteLine(string s, Exception e){
            // The lock is taken once per call, so another thread's line can land between the
            // message and the exception.
            WriteLine(s);
            WriteLine(e);
        }

        private static bool IsFileLocked(FileInfo file){
            FileStream stream = null;
            try{
                // OpenOrCreate recreates the log if rotation moved it away. Only IOException
                // counts as locked; other exceptions reach the caller's catch and drop the
                // message.
                stream = file.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                FileShare.None);
            }
            catch (IOException){
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally{
                if (stream != null) {
                    stream.Close();
                }
            }
            //file is not locked
            return false;
        }
    }
}
