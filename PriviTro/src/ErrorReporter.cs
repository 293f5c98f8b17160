/*
 * Builds error events from exceptions or messages and adds the reporter's tags and breadcrumbs
 * plus any pending log lines. It then derives a group hash and an ID hash, writes the event as a
 * file in the private errors folder and posts it to an error URL. A 200 response deletes the file.
 * Files left behind by failed posts are sent again when the "errorreporter" module runs after the
 * event loop. They go one at a time in sorted order, and sending stops at the first failure. The
 * static Logs list is shared by all reporters, and each event that is fixed empties it.
 */
using NodeNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace PriviTro
{
    /// <summary>
    /// Json class matchinng status_reports table
    /// - tags
    ///   - user
    ///   - device
    ///   - version
    ///   - name
    /// - breadcrumbs
    ///   - utcTime
    ///   - text
    /// - localTime
    /// - utcTime
    /// </summary>
    public class ErrorEventTag
    {
        /// <summary>
        /// One name/value pair attached to an event.
        /// </summary>
        public string Name;
        public string Value;
    }

    /// <summary>
    /// A timestamped note recording what happened before the error.
    /// </summary>
    public class ErrorEventBreadcrumb
    {
        public string UtcTime;
        public string Text;
    }

    /// <summary>
    /// The record that is stored on disk and posted as JSON. FixEvent fills in whatever the caller
    /// left null.
    /// </summary>
    public class ErrorEvent
    {
        /// <summary>
        /// Hash of the fully filled-in event, set last by FixEvent.
        /// </summary>
        public string ID;
        /// <summary>
        /// Hash of type, error, stack and tags, so repeats of the same error from the same place
        /// share one value.
        /// </summary>
        public string GroupID;
        public string UtcTime;
        public string LocalTime;
        public List<ErrorEventTag> Tags;
        public List<ErrorEventBreadcrumb> Breadcrumbs;

        public string Type;
        public string Error;
        public string StackTrace;

        /// <summary>
        /// Linear search that returns the first tag with a matching name. It returns defaultValue
        /// when Tags is null or no tag matches.
        /// </summary>
        public string GetTag(string name, string defaultValue=null)
        {
            if (Tags == null) return defaultValue;
            foreach (ErrorEventTag tag in Tags)
            {
                if (tag.Name == name) return tag.Value;
            }
            return defaultValue;
        }
        /// <summary>
        /// Creates the list on first use. It overwrites the first tag with the same name or else
        /// appends one, so names stay unique as long as tags are only added here.
        /// </summary>
        public void SetTag(string name, string value)
        {
            if (Tags == null) Tags = new List<ErrorEventTag>();
            foreach (ErrorEventTag tag in Tags)
            {
                if (tag.Name == name)
                {
                    tag.Value = value;
                    return;
                }
            }

            ErrorEventTag newTag = new ErrorEventTag();
            newTag.Name = name;
            newTag.Value = value;
            Tags.Add(newTag);
        }
    }

    /// <summary>
    /// A buffer of timestamped lines. AddLog registers it in ErrorReporter.Logs, and FixEvent
    /// copies its lines into the next event.
    /// </summary>
    public class ErrorReporterLog
    {
        public List<string> Lines;

        public ErrorReporterLog()
        {
            Lines = new List<string>();
        }

        public void Log(string t="", [CallerLineNumber] int lineNumber = 0)
        {
            Lines.Add(Node.GetLocalLogTimeStamp() + "(" + lineNumber + "): " + t);
        }
        /// <summary>
        /// Unregisters this log so later events no longer collect its lines. The lock is the same
        /// one AddLog and FixEvent use.
        /// </summary>
        public void Close()
        {
            lock (ErrorReporter.Logs)
            {
                try
                {
                    ErrorReporter.Logs.Remove(this);
                }
                catch (Exception) { }
            }
        }

    }

    public class ErrorReporter
    {
        /// <summary>
        /// AddBreadcrumb drops the oldest entries once the count goes past this limit.
        /// </summary>
        public static int MaxBreadcrumbs = 30;

        /// <summary>
        /// Indicates if errors should be emailed to developers. Can be turned Off in the ini file
        /// </summary>
        public static bool EmailErrors = false;

        /// <summary>
        /// Reads [server] emailerrors, using the current value as the default, and logs only when
        /// the value actually changes.
        /// </summary>
        public static void InitModule(IniFile ini)
        {
            bool val = ini.GetBoolValue("server", "emailerrors", EmailErrors);
            if (val != EmailErrors)
            {
                Node.Log("Setting ErrorReporter.EmailErrors=" + val);
                EmailErrors = val;
            }
            // Events stored by earlier runs go out once the event loop runs.
            if (App.Dependencies != null)
                App.Dependencies.CreateModule("errorreporter", delegate () { SendStoredEvents(); App.Dependencies.Resolve("errorreporter"); }).Requires("eventloop");
        }

        /// <summary>
        /// Stays null until the first AddLog. Every access after that locks on the list itself.
        /// </summary>
        public static List<ErrorReporterLog> Logs = null;

        /// <summary>
        /// Per-reporter lists that FixEvent attaches to events by reference, not by copy.
        /// </summary>
        public List<ErrorEventBreadcrumb> Breadcrumbs;
        public List<ErrorEventTag> Tags;

        /// <summary>
        /// Cached by GetErrorFolder after the first call.
        /// </summary>
        static string errorFolder = null;
        /// <summary>
        /// Resolves {app.private}/errors and creates the folder the first time only. Later calls
        /// return the cached path.
        /// </summary>
        public static string GetErrorFolder()
        {
            if (errorFolder==null)
            {
                errorFolder = App.ResolveFileName("{app.private}/errors");
                App.CreateFolder(errorFolder);
            }
            return errorFolder;
        }

        public ErrorReporter()
        {
            Breadcrumbs = new List<ErrorEventBreadcrumb>();
            Tags = new List<ErrorEventTag>();
        }
        /// <summary>
        /// Creates the shared list if needed, outside the lock, then adds the new log under the
        /// lock.
        /// </summary>
        public static ErrorReporterLog AddLog()
        {
            ErrorReporterLog log = new ErrorReporterLog();
            if (Logs== null) Logs= new List<ErrorReporterLog>();
            lock (Logs)
            {
                Logs.Add(log);
            }
            return log;
        }

        /// <summary>
        /// The server that should receive erros: [server] errorurl, else the fixed hosts
        /// </summary>
        static string GetUrl()
        {
            // A null URL turns off both live posting and the sending of stored events.
            if (App.Debugging) return null;    // Don't send when debugging
            // A testing server uses a different default; either default can be overridden by
            // [server] errorurl.
            if (App.Server.IsTesting) return App.GetLocalOption("server", "errorurl", "https://test.errors.example:14101/mydrive/api/error");
            return App.GetLocalOption("server", "errorurl", "https://www.errors.example/mydrive/api/error");
        }

        /// <summary>
        /// Same rules as ErrorEvent.SetTag. The list always exists here because the constructor
        /// creates it.
        /// </summary>
        public void SetTag(string name, string value)
        {
            foreach (ErrorEventTag tag in Tags)
            {
                if (tag.Name == name)
                {
                    tag.Value = value;
                    return;
                }
            }

            ErrorEventTag newTag = new ErrorEventTag();
            newTag.Name = name;
            newTag.Value = value;
            Tags.Add(newTag);
        }

        /// <summary>
        /// Keeps only the newest MaxBreadcrumbs entries. With the limit at 30, adding a 31st entry
        /// removes the first.
        /// </summary>
        public void AddBreadcrumb(string text)
        {
            ErrorEventBreadcrumb newCrumb = new ErrorEventBreadcrumb();
            newCrumb.UtcTime = Node.GetTimeStamp();
            newCrumb.Text = text;
            Breadcrumbs.Add(newCrumb);
            while (Breadcrumbs.Count > MaxBreadcrumbs) Breadcrumbs.RemoveAt(0);
        }

        /// <summary>
        /// Recurses into the inner exception first, so the innermost trace is printed at the top.
        /// Inner calls pass includeMessage=true. For A wrapping B wrapping C, the output is: two
        /// "(Inner Exception)" headers, C's message and trace, "(Outer Exception)", B's message and
        /// trace, "(Outer Exception)", then A's trace without its message.
        /// </summary>
        public string ExceptionStackTrace(Exception objException, bool includeMessage=false)
        {
            StringBuilder sb = new StringBuilder();
            if (objException.InnerException != null)
            {
                /* Stack trace from inner-most exception first, so errors aren't truncated in display */
                sb.Append("(Inner Exception)");
                sb.Append("\r\n");
                sb.Append(ExceptionStackTrace(objException.InnerException, true));
                sb.Append("\r\n");
                sb.Append("(Outer Exception)");
                sb.Append("\r\n");
            }
            if (includeMessage)
            {
                sb.Append("Exception Message: ");
                // If reading Message itself throws, the message of that exception is written in
                // its place.
                try
                {
                    sb.Append(objException.Message);
                }
                catch (Exception e)
                {
                    sb.Append(e.Message);
                }
                sb.Append("\r\n");
            }
            sb.Append(objException.StackTrace);
            sb.Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Records the type's full name and the message. The stack is the exception trace, then a
        /// blank line, then the current call stack.
        /// </summary>
        public void ReportException(Exception e)
        {
            /* Make an event */
            ErrorEvent ev = new ErrorEvent();
            ev.Type = e.GetType().FullName;
            ev.Error = e.Message;
            ev.StackTrace = ExceptionStackTrace(e) + "\r\n\r\n" + Environment.StackTrace;
            ReportEvent(ev);
        }
        /// <summary>
        /// Sets only Error. FixEvent fills in the current stack and the other metadata.
        /// </summary>
        public void ReportError(string error)
        {
            /* Make an event */
            ErrorEvent ev = new ErrorEvent();
            ev.Error = error;
            ReportEvent(ev);
        }

        /// <summary>
        /// Fill in an event object with all the meta data  
        /// </summary>
        public void FixEvent(ErrorEvent ev)
        {
            // Fields the caller already set are kept. Only nulls are filled.
            if (ev.UtcTime == null) ev.UtcTime = Node.GetTimeStamp();
            if (ev.LocalTime == null) ev.LocalTime = Node.GetLocalTimeStamp();

            // An event without tags takes the reporter's list by reference. An event with its own
            // list gets the reporter's tag objects appended with no check for duplicate names. The
            // reference check stops the list from being appended to itself.
            if (Tags.Count > 0)
            {
                if (ev.Tags == null)
                {
                    ev.Tags = Tags;
                }
                else if (ev.Tags != Tags)
                {
                    foreach (ErrorEventTag t in Tags)
                    {
                        ev.Tags.Add(t);
                    }
                }
            }
            // Joins the lines of every registered log, skipping any log whose lines can't be
            // enumerated. It then clears Logs, so each log feeds only one event.
            if (Logs != null)
            {
                lock (Logs)
                {
                    string log = "";
                    foreach (ErrorReporterLog l in Logs)
                    {
                        try
                        {
                            foreach (string s in l.Lines)
                            {
                                log += s + "\n";
                            }
                        }
                        catch (Exception) { }
                    }
                    Logs.Clear();
                    // The log text is appended to Error before GroupID is built, so it changes the
                    // group hash.
                    if (log!="")
                    {
                        if (ev.Error == null) ev.Error = "Log:\n" + log;
                        else ev.Error += "\nLog:\n" + log;
                    }
                }
            }
            // Attached only when there is at least one entry, and shared by reference with the
            // reporter.
            if (Breadcrumbs.Count > 0) ev.Breadcrumbs = Breadcrumbs;
            // The fallback stack is the current call stack, which includes the reporting frames.
            if (ev.StackTrace == null) ev.StackTrace = Environment.StackTrace;
            // Concatenates the labeled parts that are present. For example, Type null, Error "x",
            // StackTrace "s" and no tags give "error:x:stack:s:", which is then hashed by
            // Node.HashFileName.
            if (ev.GroupID == null)
            {
                StringBuilder group = new StringBuilder();
                if (ev.Type != null)
                {
                    group.Append("type:");
                    group.Append(ev.Type);
                    group.Append(":");
                }
                if (ev.Error != null)
                {
                    group.Append("error:");
                    group.Append(ev.Error);
                    group.Append(":");
                }
                if (ev.StackTrace != null)
                {
                    group.Append("stack:");
                    group.Append(ev.StackTrace);
                    group.Append(":");
                }
                if (ev.Tags != null)
                {
                    group.Append("tags:");
                    foreach (ErrorEventTag t in ev.Tags)
                    {
                        group.Append(t.Name);
                        group.Append(":");
                        group.Append(t.Value);
                        group.Append(":");
                    }
                }
                ev.GroupID = Node.HashFileName(group.ToString());
            }
            // Hashes the serialized event after every other field is filled in, so the ID reflects
            // the times, breadcrumbs and GroupID.
            if (ev.ID == null)
            {
                /* Every event gets an id. Just a has of the event is all we need */
                ev.ID = Node.HashFileName(Json.Stringify(ev));
            }
        }

        /// <summary>
        /// Post this error event to MyDrive. A new ev.Time will be possibly set.
        /// </summary> 
        public void ReportEvent(ErrorEvent ev)
        {

            // Must run before StoreEvent, because the file name is built from GroupID and ID.
            FixEvent(ev);

            // The event is written to disk before posting, so it survives a failed post. A
            // successful post deletes the file.
            StoreEvent(ev);

            /* Try and post */
            PostEventToFrontend(ev);
        }

        /// <summary>
        /// Post an event to myDrive and call resolve() when it is sent
        /// </summary>
        static Promise PostEventToFrontend(ErrorEvent ev)
        {
            // Returns null when no URL is configured. Callers take that as "no server" and stop.
            string url = GetUrl();
            if (url == null) return null;
            Promise p = new Promise();
            // The status code is compared as a string. Any response other than "200", or a missing
            // response, counts as failure.
            HttpPost.Post(url, Json.Stringify(ev), (HttpClientRequest_ResponseArgs e) =>
            {
                // A missing or non-200 response resolves "error", which stops stored-event sending.
                if (e.Response == null || e.Response.StatusCode != "200")
                {
                    p.ResolveString("error");
                }
                else if (e.Response.StatusCode == "200")
                {
                    /* Event uploaded */
                    UnstoreEvent(ev);
                    p.ResolveString("ok");
                }
            });
            return p;
        }

        /// <summary>
        /// State shared across the asynchronous sending chain. A null fi means no sending is in
        /// progress or sending was stopped. Calling SendStoredEvents again resets both fields.
        /// </summary>
        static FileInfo[] fi;
        static int fiIndex;

        /// <summary>
        /// Send all events that were stored to the error server
        /// </summary>
        public static void SendStoredEvents()
        {
            // With no URL the folder is not even read.
            if (GetUrl() == null) return; // We aren't going to send anything

            string errorFolder = GetErrorFolder();
            Node.Log("ErrorReporter.SendStoredEvents from " + errorFolder);
            try
            {
                DirectoryInfo di = new DirectoryInfo(errorFolder);    // DirectoryInfo by default uses SecurityEnumIsContext = true which makes it go doubly slow!
                // The "error *.txt" pattern matches the names that StoreEvent writes.
                fi = di.GetFiles("error *.txt", SearchOption.TopDirectoryOnly);
            }
            catch (Exception e)
            {
                Node.Log("Error sending stored error events: " + e.ToString());
                return;
            }
            fiIndex = 0;

            /* Sort - essential for some devices that take forever to sort files */
            Array.Sort(fi, new FileInfoComparer());

            // Starts the chain. Each following file is sent only after the previous post resolves
            // "ok".
            SendNextStoredEvent();

        }
        /// <summary>
        /// Sends the file at fiIndex. An unreadable or unparsable file leads to a direct
        /// synchronous call for the next one.
        /// </summary>
        static void SendNextStoredEvent()
        {
            if (fi == null) return;

            // GetUpperBound(0) is the last index. With 3 files it is 2, so the chain ends once
            // fiIndex reaches 3.
            if (fiIndex > fi.GetUpperBound(0))
            {
                fi = null;
                return;     // All done
            }

            try
            {
                // The index is advanced before the file is read, so the catch path moves on to the
                // next file instead of retrying the same one.
                int index = fiIndex;
                fiIndex++;
                string data = File.ReadAllText(fi[index].FullName);
                // An unreadable file goes to the catch and an unparsable one to the null check;
                // both skip to the next file.
                ErrorEvent ev = Json.TryParse<ErrorEvent>(data);
                if (ev == null)
                {
                    SendNextStoredEvent();
                    return;
                }
                Promise p = PostEventToFrontend(ev);
                // Null means the URL became unavailable, so sending stops.
                if (p == null)
                {
                    fi = null;
                    return;   // Server not defined
                }
                // On "error" the remaining files stay on disk for the next run.
                p.Then((Promise pp) =>
                {
                    if ((string)pp.Result == "ok")
                    {
                        SendNextStoredEvent();
                    }
                    else
                    {
                        fi = null;  // Error - don't post anymore
                    }
                    return null;
                });
            }
            catch (Exception) { SendNextStoredEvent(); }
        }

        /// <summary>
        /// Store the specified event so it can be sent later
        /// </summary>
        public static bool StoreEvent(ErrorEvent ev)
        {
            // Names the file from GroupID and ID, so events that share both overwrite one file.
            // Any failure returns false instead of throwing.
            try
            {
                string json = Json.Stringify(ev);
                string outFileName = Path.Combine(GetErrorFolder(), "error " + ev.GroupID + " " + ev.ID + ".txt");
                File.WriteAllText(outFileName, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the file StoreEvent wrote, using the same naming rule.
        /// </summary>
        static void UnstoreEvent(ErrorEvent ev)
        {
            string outFileName = Path.Combine(GetErrorFolder(), "error " + ev.GroupID + " " + ev.ID + ".txt");
            App.TryDeleteFile(outFileName);
        }

    }
}
