/*
 * Trace listener that prefixes each line with a timestamp, an optional category and the calling
 * method, and filters categories through boolean switches. When built with a path, it opens the
 * file for append before each line and closes it afterwards, and writes nothing while the file
 * does not exist. The one-argument WriteLine takes the category from the Trace method found three
 * frames up. GetCaller searches further up, past the Trace frames, for the method to name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DTMServer
{
    class CustomTextWriterTraceListener : TextWriterTraceListener
    {
        private string _path;

        /// <summary>
        /// Write uses this to strip the "name Error: 0 : " header that Trace.TraceError puts before
        /// the message.
        /// </summary>
        private static readonly string ProcessName = Process.GetCurrentProcess().MainModule.ModuleName;

        public CustomTextWriterTraceListener(TextWriter writer) : base(writer)
        {
        }

        public CustomTextWriterTraceListener(string path)
        {
            _path = path;
        }

        public override void Write(string message)
        {
            message = message.Replace(string.Format("{0} Error: 0 : ", ProcessName), "");

            base.Write(message);            
        }

        public override void WriteLine(string message)
        {
            var st = new StackTrace();
            if(st.FrameCount >= 3)
            {
                switch (st.GetFrame(3).GetMethod().Name)
                {
                    case "TraceError":
                        WriteLine(message, "ERROR");
                        break;
                    case "TraceWarning":
                        WriteLine(message, "WARNING");
                        break;
                    case "TraceInformation":
                        WriteLine(message, "");
                        break;
                    default:
                        WriteLine(message, "");
                        break;
                }
            }
            else
            {
                WriteLine(message, "");
            }
        }

        public override void WriteLine(string message, string category)
        {
            // ERROR is always written; any other non-empty category is written only when a
            // BooleanSwitch of that name is enabled in configuration, e.g. WARNING lines need a
            // switch named WARNING.
            if(!string.IsNullOrEmpty(category))
            {
                if(category != "ERROR") //we want to show this message everytime
                {
                    var sw = new BooleanSwitch(category, "Enables Tracing of commands send to the device");
                    if (!sw.Enabled)
                        return;
                }
            }

            try
            {
                if (Writer == null)
                {
                    if (_path != null)
                    {
                        // The file is opened per line with FileShare.ReadWrite, so others can read
                        // or write it between lines.
                        if (File.Exists(_path))
                            Writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                        else
                            return;
                    }
                }
            }
            catch (IOException)
            {
                // Disable _path if we cannot write
                _path = null; 
            }
            catch (UnauthorizedAccessException)
            {
                _path = null;
            }

            // The header is written at indent 0 and the message at indent 1, and then the caller's
            // indent level is restored.
            int i = IndentLevel;
            StackFrame caller = GetCaller();
            IndentLevel = 0;

            base.Write(DateTime.Now + "-");
            if (!string.IsNullOrEmpty(category))
            {
                base.Write(category + "-");
            }
            base.Write(caller.GetMethod().DeclaringType + "." + caller.GetMethod().Name + "---");

            IndentLevel = 1;
            base.WriteLine(message);

            IndentLevel = i;

            if (Writer != null) Writer.Flush();

            // Only the file-backed listener closes its writer, so its next line reopens the file;
            // a listener given a TextWriter keeps that writer open.
            if (_path != null)
            {
                if (Writer != null)
                {
                    Writer.Close();
                    Writer = null;
                }
            }
        }

        private static StackFrame GetCaller()
        {
            // Starts five frames up and moves one frame further while the frame belongs to Trace;
            // an empty StackFrame is returned when the stack runs out.
            int frameskip = 5;
            while (true)
            {
                var st = new StackTrace();
                if (frameskip >= st.FrameCount)
                    return new StackFrame();
                StackFrame caller = new StackTrace(frameskip).GetFrame(0);
                if (caller.GetMethod().DeclaringType != typeof (Trace))
                    return caller;
                frameskip++;
            }
        }
    }
 }
