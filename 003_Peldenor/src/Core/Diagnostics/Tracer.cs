/*
 * Writes stamped trace lines to one file that several processes may share. Open creates a
 * system-wide named mutex derived from the file path and opens the file with FileShare.ReadWrite.
 * Every write takes that mutex, seeks to the end of the file, writes, and also forwards the text
 * to System.Diagnostics.Trace. The level methods filter through TraceSwitch and then pass to
 * WriteLine. WriteLine hands the text to Write, which builds the time, process, source and caller
 * prefix, and then to WriteUnstamped. Writing while the file is closed throws
 * InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Peldenor.Core.Diagnostics
{
    internal static class Tracer
    {
        /// <summary>
        /// Every process that opens the same path gets the same mutex name, so writes from all of
        /// them are serialized.
        /// </summary>
        private static Mutex _writerMutex;

        private static string _writerMutexName;

        private static string _file;

        private static StreamWriter _streamWriter;

        private static volatile bool _isOpen;

        private static System.Diagnostics.TraceSwitch _traceSwitch;

        private static Tracer.TracerStampItems _stampItems;

        /// <summary>
        /// Text written in place of the process ID when the ID cannot be read. While it is null,
        /// each write reads the ID afresh.
        /// </summary>
        private static string _cantGetProcessMsg;

        private static string _source = "Unnamed";

        public static System.Diagnostics.TraceSwitch TraceSwitch
        {
            get
            {
                if (Tracer._traceSwitch == null)
                {
                    // The default value "1" is TraceLevel.Error, so only WriteError passes unless
                    // configuration sets this switch otherwise.
                    Tracer._traceSwitch = new TraceSwitch("Peldenor.Core.Diagnostics.Tracer.DefaultTraceSwitch", ""
                        , "1");
                }
                return Tracer._traceSwitch;
            }
            set
            {
                Tracer._traceSwitch = value;
            }
        }

        public static string Source
        {
            get
            {
                return Tracer._source;
            }
            set
            {
                Tracer._source = value;
            }
        }

        public static Tracer.TracerStampItems StampItems
        {
            get
            {
                return Tracer._stampItems;
            }
            set
            {
                Tracer._stampItems = value;
                if ((Tracer._stampItems & Tracer.TracerStampItems.ProcessID) != (Tracer.TracerStampItems)0)
                {
                    try
                    {
                        if (System.Diagnostics.Process.GetCurrentProcess().Id != int.MinValue)
                        {
                            Tracer._cantGetProcessMsg = null;
                        }
                    }
                    catch (Exception)
                    {
                        Tracer._cantGetProcessMsg = " P=[NoSecurity]";
                    }
                }
            }
        }

        public static bool IsOpen
        {
            get
            {
                return Tracer._isOpen;
            }
        }

        public static void Open(string file)
        {
            Tracer.Open(file, false, null);
        }

        public static void Open(string file, bool append, System.Diagnostics.TraceSwitch traceSwitch)
        {
            Tracer._file = file;
            if (traceSwitch != null)
            {
                Tracer._traceSwitch = traceSwitch;
            }
            Tracer._writerMutexName = "TracerWriterMutex_" + Uri.EscapeUriString(Tracer._file);
            Tracer._writerMutex = new Mutex(false, Tracer._writerMutexName);
            try
            {
                // An AbandonedMutexException still grants ownership of the mutex, so the method
                // goes on and the finally block's ReleaseMutex stays valid.
                Tracer._writerMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
            try
            {
                // A second Open while the tracer is already open leaves the existing writer in
                // place.
                if (!Tracer._isOpen)
                {
                    // Create truncates the file and Append keeps its contents. ReadWrite sharing
                    // lets other processes open the same file at the same time.
                    FileStream stream = System.IO.File.Open(Tracer._file, (append ? FileMode.Append : FileMode.Create
                        ), FileAccess.Write, FileShare.ReadWrite);
                    Tracer._streamWriter = new StreamWriter(stream);
                    // AutoFlush pushes each write to the file before the mutex is released, so
                    // another process's seek to the end lands after it.
                    Tracer._streamWriter.AutoFlush = true;
                    // Each successful Open turns on all four stamp items, which is 15 in flag
                    // terms.
                    Tracer.StampItems = (Tracer.TracerStampItems.ProcessID | Tracer.TracerStampItems.Source | Tracer.TracerStampItems.Caller | 
                        Tracer.TracerStampItems.Time);
                    Tracer._isOpen = true;
                }
            }
            finally
            {
                Tracer._writerMutex.ReleaseMutex();
            }
        }

        public static void Close()
        {
            if (Tracer._isOpen)
            {
                Tracer._streamWriter.Close();
                Tracer._isOpen = false;
            }
        }

        public static void WriteVerbose(string format, params object[] args)
        {
            if (Tracer.TraceSwitch.TraceVerbose)
            {
                Tracer.WriteLine(format, args);
            }
        }

        public static void WriteInfo(string format, params object[] args)
        {
            if (Tracer.TraceSwitch.TraceInfo)
            {
                Tracer.WriteLine(format, args);
            }
        }

        public static void WriteWarning(string format, params object[] args)
        {
            if (Tracer.TraceSwitch.TraceWarning)
            {
                Tracer.WriteLine(format, args);
            }
        }

        public static void WriteError(string format, params object[] args)
        {
            if (Tracer.TraceSwitch.TraceError)
            {
                Tracer.WriteLine(format, args);
            }
        }

        public static void WriteLine(string format, params object[] args)
        {
            if (!Tracer._isOpen)
            {
                // HandleClosedOutputFileError always throws, so Write is never reached while the
                // file is closed. The exception message carries the formatted text.
                Tracer.HandleClosedOutputFileError(string.Format(format, args));
            }
            // Only the newline is appended here; the args are substituted in Write.
            Tracer.Write(format + Tracer._streamWriter.NewLine, args);
        }

        private static void Write(string format, params object[] args)
        {
            string text = "";
            // Each test is true only when OR-ing in the flag leaves StampItems unchanged, meaning
            // the bit is already set. With Source|Time, which is 10, OR-ing Time gives 10, so the
            // time is stamped; OR-ing ProcessID gives 11, so the ID is not.
            if ((Tracer.StampItems | Tracer.TracerStampItems.Time) == Tracer.StampItems)
            {
                DateTime now = DateTime.Now;
                text += string.Format(" {0:yy-MM-dd HH:mm:ss}.{1:000}", now, now.Millisecond);
            }
            if ((Tracer.StampItems | Tracer.TracerStampItems.ProcessID) == Tracer.StampItems)
            {
                if (Tracer._cantGetProcessMsg == null)
                {
                    try
                    {
                        text += string.Format(" P={0:00000}", System.Diagnostics.Process.GetCurrentProcess().Id);
                    }
                    catch (Exception)
                    {
                        text += Tracer._cantGetProcessMsg;
                    }
                }
                else
                {
                    text += Tracer._cantGetProcessMsg;
                }
            }
            if ((Tracer.StampItems | Tracer.TracerStampItems.Source) == Tracer.StampItems)
            {
                text += string.Format(" S='{0}'", Tracer._source);
            }
            if ((Tracer.StampItems | Tracer.TracerStampItems.Caller) == Tracer.StampItems)
            {
                // Skipping one frame drops Write itself, and passing false skips reading file and
                // line information.
                StackFrame[] frames = new StackTrace(1, false).GetFrames();
                string typeName = null;
                string methodName = null;
                for (int i = 0; i < frames.Length; i++)
                {
                    System.Reflection.MethodBase method = frames[i].GetMethod();
                    // The first frame whose method is not Tracer's belongs to the code that called
                    // WriteInfo, WriteLine or a similar method.
                    if (method.ReflectedType != typeof(Tracer))
                    {
                        typeName = method.ReflectedType.Name;
                        methodName = method.Name;
                        break;
                    }
                }
                if (typeName == null)
                {
                    typeName = "[Unknown Type]";
                    methodName = "[Unknown Method]";
                }
                text += string.Format(" {0}.{1}", typeName, methodName);
            }
            // With all stamps on, a line looks like "24-05-01 13:02:03.045 P=01234 S='Unnamed'
            // Worker.Run: text". The leading space of the first stamp is trimmed off.
            string line = string.Format("{0}: {1}", text.TrimStart(new char[]
			{
				' '
			}), string.Format(format, args));
            Tracer.WriteUnstamped(line);
        }

        public static void WriteLineUnstamped(string text)
        {
            if (!Tracer._isOpen)
            {
                Tracer.HandleClosedOutputFileError(text);
            }
            Tracer.WriteUnstamped(text + Tracer._streamWriter.NewLine);
        }

        private static void WriteUnstamped(string text)
        {
            // Open is checked before waiting and again once the mutex is held, because Close does
            // not take the mutex and may run in between.
            if (!Tracer._isOpen)
            {
                Tracer.HandleClosedOutputFileError(text);
            }
            try
            {
                Tracer._writerMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
            try
            {
                if (!Tracer._isOpen)
                {
                    Tracer.HandleClosedOutputFileError(text);
                }
                // Another process may have appended to the shared file since this writer's last
                // write, so the position is moved to the current end first.
                Tracer._streamWriter.BaseStream.Seek(0L, SeekOrigin.End);
                Tracer._streamWriter.Write(text);
                // The same text also goes to every Trace listener, not only to the file.
                System.Diagnostics.Trace.Write(text);
            }
            finally
            {
                Tracer._writerMutex.ReleaseMutex();
            }
        }

        private static void HandleClosedOutputFileError()
        {
            Tracer.HandleClosedOutputFileError(null);
        }

        private static void HandleClosedOutputFileError(string origMessage)
        {
            string text = "Tracer Error: Output file is not open.";
            if (!string.IsNullOrEmpty(origMessage))
            {
                text = text + " Original message: " + origMessage;
            }
            // This method always throws.
            throw new InvalidOperationException(text);
        }

        /// <summary>
        /// The values are single bits and combine freely.
        /// </summary>
        [Flags]
        public enum TracerStampItems
        {
            ProcessID = 1,
            Source = 2,
            Caller = 4,
            Time = 8
        }
    }
}
