/*
 * Writes stamped trace lines to one file through static members that must be opened with Open
 * before any write. WriteLine and WriteLineUnstamped both lead to WriteUnstamped, which takes the
 * writer mutex, appends at the end of the file, echoes the text to System.Diagnostics.Trace, and
 * then calls TrimLog. Every hundred writes, TrimLog checks the file size and cuts the file back to
 * about nine tenths of the limit, keeping the newest lines. When IsProcessSyncEnabled is set, the
 * mutex is named after the file so several processes can share it. Writing while closed, and most
 * write failures, end in an InvalidOperationException from HandleError.
 */
namespace Peldenor.Core.Diagnostics
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    public static class Tracer {

        // Static properties and fields

        private const int _fileTrimWriteCount = 100;
        /// <summary>
        /// Every mutex wait gives up after this many milliseconds and throws TimeoutException. The
        /// constant above sets how many writes pass between size checks in TrimLog.
        /// </summary>
        private const int _writerMutexTimeout = 5000;

        /// <summary>
        /// Starts at 1, so the very first write already checks the file size. TrimLog then resets
        /// it to 100.
        /// </summary>
        private static int _fileTrimCheckCount = 1;
        /// <summary>
        /// Named after the file when process sync is on; otherwise unnamed and private to this
        /// process. Each Open call creates a new one.
        /// </summary>
        private static Mutex _writerMutex;
        private static string _writerMutexName;

        private static string _file;
        private static FileInfo _fileInfo;
        private static bool _appending;
        private static string _source = null;
        private static StreamWriter _streamWriter;
        /// <summary>
        /// Null when the process id can be read; otherwise it holds the placeholder used for the
        /// ProcessID stamp.
        /// </summary>
        private static string _cantGetProcessMsg;

        /// <summary>
        /// Volatile, so a change made by Open or Close on one thread is seen by writers on other
        /// threads.
        /// </summary>
        private static volatile bool _isOpen;
        public static bool IsOpen {
            get { return _isOpen; }
        }

        // Trace switch

        private static TraceSwitch _traceSwitch;
        public static TraceSwitch TraceSwitch {
            get {
                // Created on first use at level 3 (TraceLevel.Info), so verbose output is off
                // until the switch is replaced.
                if (_traceSwitch == null) { _traceSwitch = new TraceSwitch("Tracer.DefaultTraceSwitch", string.Empty, "3"); }
                return _traceSwitch;
            }
            set { _traceSwitch = value; }
        }

        public static string Source {
            get { return _source; }
            // An empty name is stored as null, which makes Write leave out the S='...' stamp.
            set { _source = value == string.Empty ? null : value; }
        }

        private static TracerStampItems _stampItems;
        public static TracerStampItems StampItems {
            get { return _stampItems; }
            set {
                _stampItems = value;
                if ((_stampItems & TracerStampItems.ProcessID) != 0) {
                    try {
                        // The comparison only forces the process lookup. If the lookup throws, the
                        // placeholder is kept for every later ProcessID stamp.
                        if (Process.GetCurrentProcess().Id != int.MinValue) {
                            _cantGetProcessMsg = null;
                        }
                    }
                    catch (Exception) {
                        _cantGetProcessMsg = " P=[NoSecurity]";
                    }
                }
            }
        }

        /// <summary>
        /// long.MinValue marks a limit that was never set; Open replaces it with 2048 KB. TrimLog
        /// compares the file length against the byte value in the next field.
        /// </summary>
        private static long _maxFileLength = long.MinValue;
        private static long _maxFileLengthBytes;
        /// <summary>
        /// The maximum size of the trace file in kilobytes.  To turn off trace file size limiting set the value to 0.
        /// The default value is 2048.
        /// </summary>
        public static long MaxFileLength {
            get { return _maxFileLength; }
            // Stores kilobytes and bytes together; for example, 2048 becomes 2,097,152 bytes. Any
            // value of 0 or less turns trimming off, because TrimLog only trims when the value is
            // positive.
            set { _maxFileLengthBytes = (_maxFileLength = value) * 1024; }
        }

        private static bool _isProcessSyncEnabled;
        /// <summary>
        /// If this value is set to true then the Tracer can be used from multiple processes. Must be set before calling <see cref="Open"/>.
        /// </summary>
        public static bool IsProcessSyncEnabled {
            get { return _isProcessSyncEnabled; }
            set { _isProcessSyncEnabled = value; }
        }

        public static event EventHandler<TracerUnhandledExceptionEventArgs> UnhandledExceptionOccurred;

        public static void Open(string file) {
            Open(file, false, null);
        }

        // Open & close

        public static void Open(string file, bool append, TraceSwitch traceSwitch) {
            _file = file;
            _fileInfo = new FileInfo(_file);
            _appending = append;
            if (traceSwitch != null) { _traceSwitch = traceSwitch; }
            // URI-escaping the path into the name means every Tracer opened on the same path
            // shares one system mutex when process sync is on.
            _writerMutexName = "TracerWriterMutex_" + Uri.EscapeUriString(_file);
            if (IsProcessSyncEnabled) {
                _writerMutex = new Mutex(false, _writerMutexName);
            }
            else {
                _writerMutex = new Mutex(false);
            }
            // Applies the 2048 KB default only when no limit was set before Open.
            if (_maxFileLength == long.MinValue) { MaxFileLength = 2048; }

            try {
                // An abandoned mutex still hands ownership to this thread, so the exception is
                // swallowed and the release in finally stays balanced.
                if (!_writerMutex.WaitOne(_writerMutexTimeout)) {
                    throw new TimeoutException(string.Format("Timed out waiting for writer mutex ({0} ms).", _writerMutexTimeout));
                }
            }
            catch (AbandonedMutexException) { }

            try {
                // A second Open while already open keeps the existing writer.
                if (!_isOpen) {
                    // Make sure the destination directory exists
                    if (!_fileInfo.Directory.Exists) { _fileInfo.Directory.Create(); }

                    _streamWriter = GetStreamWriter();
                    // Replaces any StampItems value set before Open. The Source stamp is added
                    // only when processes share the file, so their lines can be told apart.
                    StampItems = TracerStampItems.Caller | TracerStampItems.Time;
                    if (IsProcessSyncEnabled) { StampItems |= TracerStampItems.Source; }
                    _isOpen = true;
                }
            }
            finally {
                _writerMutex.ReleaseMutex();
            }
        }

        private static StreamWriter GetStreamWriter() {
            // Create truncates an existing file unless appending. ReadWrite sharing lets other
            // processes open the same file for writing when sync is on. AutoFlush keeps the
            // writer's buffer empty, so the seek before each write lands at the real end of the
            // file.
            FileStream fileStream = File.Open(_file, _appending ? FileMode.Append : FileMode.Create, FileAccess.Write, IsProcessSyncEnabled ? FileShare.ReadWrite : FileShare.Read);
            return new StreamWriter(fileStream) { AutoFlush = true };
        }

        public static void Close() {
            // Calling Close when already closed does nothing. Close does not take the mutex, and
            // any later write throws through HandleClosedOutputFileError.
            if (_isOpen) {
                _streamWriter.Flush();
                _streamWriter.Close();
                _isOpen = false;
            }
        }

        // Write based on trace switches

        public static void WriteVerbose(string format, params object[] args) {
            // Each level gate reads TraceSwitch, which creates the default switch on first use.
            // The levels follow TraceLevel: Error 1, Warning 2, Info 3, Verbose 4.
            if (TraceSwitch.TraceVerbose) { WriteLine(format, args); }
        }

        public static void WriteInfo(string format, params object[] args) {
            if (TraceSwitch.TraceInfo) { WriteLine(format, args); }
        }

        public static void WriteWarning(string format, params object[] args) {
            if (TraceSwitch.TraceWarning) { WriteLine(format, args); }
        }

        public static void WriteError(string format, params object[] args) {
            if (TraceSwitch.TraceError) { WriteLine(format, args); }
        }

        // Simple input/output tracing

        public static void MethodStart(params object[] args) {
            if (TraceSwitch.TraceVerbose) {
                // GetSourceMethod returns the nearest stack frame outside Tracer, which is the
                // method that called MethodStart.
                MethodBase method = GetSourceMethod();
                var methodInfo = method as MethodInfo;
                var constructorInfo = method as ConstructorInfo;
                if (methodInfo == null && constructorInfo == null && args.Length != 0) { WriteUnhandled(new ArgumentException(string.Format("Invalid trace call: Caller {0}.{1} is not a method or constructor but arguments were passed to the trace call.", method.DeclaringType.Name, method.Name))); return; } // Should never happen!

                if (args.Length == 0) {
                    WriteLine("Start ()");
                }
                else {
                    // Arguments are paired with parameters by position: Foo(int a, string b)
                    // calling MethodStart(1, "x") writes Start (a=1, b={x}).
                    ParameterInfo[] methodParams = method.GetParameters();
                    if (methodParams.Length != args.Length) { WriteUnhandled(new ArgumentException(string.Format("Invalid trace call: Method {0}.{1} has {2} arguments, not {3}.", method.DeclaringType.Name, method.Name, methodParams.Length, args.Length))); }
                    StringBuilder builder = new StringBuilder();
                    for (int index = 0; index < methodParams.Length; index++) {
                        if (builder.Length != 0) { builder.Append(", "); }
                        builder.AppendFormat("{0}={1}", methodParams[index].Name, GetArgumentDisplayValue(args[index]));
                    }
                    WriteLine("Start ({0})", builder);
                }
            }
        }

        public static void MethodEnd(object returnValue) {
            if (TraceSwitch.TraceVerbose) {
                MethodBase method = GetSourceMethod();
                MethodInfo methodInfo = method as MethodInfo;
                // Reports a caller that is not a method, or that returns void. The End line is
                // still written after such a report.
                if (methodInfo == null) { WriteUnhandled(new ArgumentException(string.Format("Invalid trace call: Caller {0}.{1} is not a method. Perhaps call the parameterless overload of this trace method instead.", method.DeclaringType.Name, method.Name))); }
                else {
                    ParameterInfo returnInfo = methodInfo.ReturnParameter;
                    if (returnInfo == null || returnInfo.ParameterType.FullName == "System.Void") { WriteUnhandled(new ArgumentException(string.Format("Invalid trace call: Method {0}.{1} doesn't return a value.", methodInfo.DeclaringType.Name, methodInfo.Name))); }
                }

                WriteLine("End ({0})", GetArgumentDisplayValue(returnValue));
            }
        }

        public static void MethodEnd() {
            if (TraceSwitch.TraceVerbose) {
                // Constructors are not MethodInfo, so they skip the void-return check and simply
                // write End.
                MethodInfo methodInfo = GetSourceMethod() as MethodInfo;
                if (methodInfo != null) {
                    ParameterInfo returnInfo = methodInfo.ReturnParameter;
                    if (returnInfo != null && returnInfo.ParameterType.FullName != "System.Void") { WriteUnhandled(new ArgumentException(string.Format("Invalid trace call: Method {0}.{1} returns a value.", methodInfo.DeclaringType.Name, methodInfo.Name))); }
                }

                WriteLine("End");
            }
        }

        private static string GetArgumentDisplayValue(object value) {
            // Null shows as {null} and primitives such as 5 print bare. A string "abc" prints as
            // {abc}, because string is not primitive. PropertyChangedEventArgs shows its property
            // name.
            if (value == null) { return "{null}"; }
            Type valueType = value.GetType();
            if (valueType.IsPrimitive) { return value.ToString(); }
            switch (valueType.FullName) {
                case "System.ComponentModel.PropertyChangedEventArgs":
                    PropertyChangedEventArgs propertyChangedEventArgs = (PropertyChangedEventArgs)value;
                    return string.Format("{0} (PropertyName={1})", valueType.Name, propertyChangedEventArgs.PropertyName);
                default:
                    return "{" + value.ToString() + "}";
            }
        }

        // Unhandled exceptions

        [DebuggerHidden()]
        public static void WriteUnhandled(Exception ex) {
            // The exception is written only when error tracing is on. The event below is raised
            // either way, unless the closed-file check throws first.
            if (TraceSwitch.TraceError) {
                if (!_isOpen) { HandleClosedOutputFileError("Unhandled Exception: " + ex); }
                WriteLine("Unhandled Exception:" + _streamWriter.NewLine + ex);
            }
            TracerUnhandledExceptionEventArgs eventArgs = new TracerUnhandledExceptionEventArgs(ex);
            OnUnhandledExceptionOccurred(eventArgs);
        }

        // Basic output

        public static void WriteLine(string format, params object[] args) {
            // HandleClosedOutputFileError always throws, so a closed tracer never reaches the
            // writer. The formatted text ends up in the exception message instead.
            if (!_isOpen) { HandleClosedOutputFileError(string.Format(format, args)); }
            Write(format + _streamWriter.NewLine, args);
        }

        private static void Write(string format, params object[] args) {
            Write(GetSourceMethod(), format, args);
        }

        private static void Write(MethodBase sourceMethod, string format, params object[] args) {
            StringBuilder prefix = new StringBuilder();
            // (StampItems | flag) == StampItems tests whether the flag is set. The stamps build a
            // prefix such as " yy-MM-dd HH:mm:ss.fff P=00042 S='name' Type.Method", whose leading
            // space is trimmed before ": message" is appended.
            if ((StampItems | TracerStampItems.Time) == StampItems) {
                DateTime now = DateTime.Now;
                prefix.AppendFormat(" {0:yy-MM-dd HH:mm:ss}.{1:000}", now, now.Millisecond);
            }

            if ((StampItems | TracerStampItems.ProcessID) == StampItems) {
                if (_cantGetProcessMsg == null) {
                    try {
                        prefix.AppendFormat(" P={0:00000}", Process.GetCurrentProcess().Id);
                    }
                    catch (Exception) {
                        prefix.Append(_cantGetProcessMsg);
                    }
                }
                else {
                    prefix.Append(_cantGetProcessMsg);
                }
            }

            if ((StampItems | TracerStampItems.Source) == StampItems && _source != null) { prefix.AppendFormat(" S='{0}'", _source); }

            if ((StampItems | TracerStampItems.Caller) == StampItems) {
                if (sourceMethod == null) {
                    prefix.AppendFormat(" [Unknown Method]");
                }
                else {
                    // Only the declaring type's short name and the method name are stamped,
                    // without a namespace.
                    prefix.AppendFormat(string.Format(" {0}.{1}", sourceMethod.DeclaringType.Name, sourceMethod.Name));
                }
            }

            string singleLine;
            // With no arguments, the format text is written as is, so braces in plain messages
            // such as exception text are not read as placeholders.
            if (args.Length == 0) {
                singleLine = string.Format("{0}: {1}", prefix.ToString().TrimStart(' '), format);
            }
            else {
                singleLine = string.Format("{0}: {1}", prefix.ToString().TrimStart(' '), string.Format(format, args));
            }
            WriteUnstamped(singleLine);
        }

        public static void WriteLineUnstamped(string text) {
            if (!_isOpen) { HandleClosedOutputFileError(text); }
            WriteUnstamped(text + _streamWriter.NewLine);
        }

        private static void WriteUnstamped(string text) {
            if (!_isOpen) { HandleClosedOutputFileError(text); }
            try {
                if (!_writerMutex.WaitOne(_writerMutexTimeout)) {
                    throw new TimeoutException(string.Format("Timed out waiting for writer mutex ({0} ms).", _writerMutexTimeout));
                }
            }
            catch (AbandonedMutexException) { }

            try {
                // Checked again after the wait, because another thread may have closed the tracer
                // while this one was waiting.
                if (!_isOpen) { HandleClosedOutputFileError(text); }
                try {
                    // Another process sharing the file may have appended since the last write, so
                    // every write seeks to the current end first.
                    _streamWriter.BaseStream.Seek(0, SeekOrigin.End);
                    _streamWriter.Write(text);
                }
                catch (ObjectDisposedException) {
                    // ignore these types of exceptions while writing the text
                }
                catch (Exception ex) {
                    // Any other write failure becomes an InvalidOperationException that carries
                    // the text that was not written.
                    HandleError(ex, text);
                }
                // Also sends the same text to any System.Diagnostics trace listeners.
                Trace.Write(text);

                // Called while this thread still holds the mutex. A mutex lets its owning thread
                // wait on it again, and each WaitOne in TrimLog is paired with its own
                // ReleaseMutex.
                TrimLog();
            }
            finally {
                _writerMutex.ReleaseMutex();
            }
        }

        private static MethodBase GetSourceMethod() {
            // StackTrace(1) skips this method's own frame. The walk passes every Tracer frame and
            // returns null when all remaining frames belong to Tracer.
            foreach (StackFrame frame in new StackTrace(1).GetFrames()) {
                MethodBase method = frame.GetMethod();
                if (method.ReflectedType != typeof(Tracer)) {
                    return method;
                }
            }
            return null;
        }

        private static void TrimLog() {
            if (!_isOpen) { HandleClosedOutputFileError(); }

            try {
                if (!_writerMutex.WaitOne(_writerMutexTimeout)) {
                    throw new TimeoutException(string.Format("Timed out waiting for writer mutex ({0} ms).", _writerMutexTimeout));
                }
            }
            catch (AbandonedMutexException) { }

            try {
                try {
                    // Trim the file once it grows past the max file length, keeping the most recent part.
                    if (_maxFileLength > 0) {
                        // The countdown limits the file-size check to one in every 100 writes.
                        if (--_fileTrimCheckCount < 1) {
                            _fileTrimCheckCount = _fileTrimWriteCount;
                            _fileInfo.Refresh();
                            // Refresh is needed because FileInfo caches the length it last read.
                            if (_fileInfo.Length > _maxFileLengthBytes) {
                                _streamWriter.Flush();
                                _streamWriter.Close();
                                // Set so that the writer reopened at the end appends to the
                                // trimmed file instead of truncating it.
                                _appending = true;
                                FileStream fromStream = File.Open(_file, FileMode.Open);
                                // Keeps the last nine tenths of the limit. For a 2048 KB limit
                                // (2,097,152 bytes) and a 2,200,000-byte file: 2,200,000 -
                                // 1,887,436.8 gives a start at byte 312,563.
                                long startMovingFrom = (long)(_fileInfo.Length - _maxFileLengthBytes * 0.9f);
                                if (startMovingFrom > 0) {
                                    fromStream.Seek(startMovingFrom, SeekOrigin.Begin);
                                    // Reads forward until a byte of 12 or less, such as a line
                                    // feed (10), or end of file (-1), so copying starts at the
                                    // beginning of a line.
                                    do {
                                    }
                                    while (fromStream.ReadByte() > 12);
                                }

                                // Copy it to a temp file first in case there's a problem, we don't want to lose the originals!
                                string directoryPath = _fileInfo.DirectoryName;
                                // The trimmed copy goes to a .temp file beside the log, and it
                                // replaces the log only after copying succeeds.
                                string tempFilePath = Path.Combine(directoryPath, _fileInfo.Name + ".temp");

                                FileStream toStream = File.Open(tempFilePath, FileMode.Create);
                                byte[] buffer = new byte[64 * 1024]; // 64KB buffer
                                int bytesRead;
                                while ((bytesRead = fromStream.Read(buffer, 0, buffer.Length)) != 0) {
                                    toStream.Write(buffer, 0, bytesRead);
                                }
                                toStream.Close();
                                fromStream.Close();
                                // The original file is deleted only after the temp copy is
                                // complete. The writer is then reopened on the trimmed file in
                                // append mode, so the kept content stays.
                                _fileInfo.Delete();
                                // Renames the temp copy to the original path, so the trimmed
                                // content becomes the log.
                                File.Move(tempFilePath, _fileInfo.FullName);
                                _streamWriter = GetStreamWriter();
                            }
                        }
                    }
                }
                catch (ObjectDisposedException) {
                }
                catch (Exception ex) {
                    // Most failures during trimming surface as InvalidOperationException.
                    // ObjectDisposedException is ignored.
                    HandleError(ex);
                }
            }
            finally {
                // If trimming failed after the writer was closed, its BaseStream is null. A new
                // writer is tried so later writes still have a file, and any error from that
                // attempt is ignored.
                if (_isOpen && _streamWriter.BaseStream == null) {
                    try { _streamWriter = GetStreamWriter(); }
                    catch (Exception) { }
                }
                _writerMutex.ReleaseMutex();
            }
        }

        [DebuggerHidden()]
        private static void OnUnhandledExceptionOccurred(TracerUnhandledExceptionEventArgs e) {
            // A static class has no instance, so typeof(Tracer) is passed as the sender.
            if (UnhandledExceptionOccurred != null) { UnhandledExceptionOccurred(typeof(Tracer), e); }
        }

        private static void HandleClosedOutputFileError() {
            HandleClosedOutputFileError(null);
        }

        /// <summary>
        /// Used before every write and trim. Because it throws, no caller goes on to touch a closed
        /// writer.
        /// </summary>
        private static void HandleClosedOutputFileError(string origMessage) {
            HandleError("Output file is not open.", origMessage);
        }

        private static void HandleError(Exception ex) {
            HandleError(ex, null);
        }

        private static void HandleError(Exception ex, string origMessage) {
            HandleError(ex == null ? null : ex.ToString(), origMessage);
        }

        private static void HandleError(string errorMessage, string origMessage) {
            // Builds "Tracer Error: ..." or a generic message, adds the original text when there
            // is one, and always throws InvalidOperationException.
            string message = string.IsNullOrEmpty(errorMessage) ? "Tracer error occurred." : "Tracer Error: " + errorMessage;
            if (!string.IsNullOrEmpty(origMessage)) {
                message = message + " Original message: " + origMessage;
            }
            throw new InvalidOperationException(message);
        }
    }
}
