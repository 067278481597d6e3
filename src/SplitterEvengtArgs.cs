/*
 * Carries one splitter notification as an event type plus a string name-value collection. Every
 * property reads or writes a fixed key in that collection, so values seen through Args and through
 * the properties are the same data.
 */
using System;
using System.Collections.Specialized;

namespace split
{
    // Enumeration of splitter event types
    public enum SplitterEventType
    {
        OnSplit,
        OnUnsplit,
        OnFileSuccessfullyCopied,
        OnFileSuccessfullyMoved,
        OnFileUnsuccessfullyCopied,
        OnFileUnsuccessfullyMoved,
        OnJobCompleted
    };

    public class SplitterEventArgs : EventArgs
    {
        // Type of the splitter event
        private SplitterEventType eventType;

        // Arguments to go along with the event
        private NameValueCollection args = new NameValueCollection();

        /// <summary>
        /// Keeps the caller's collection itself rather than a copy, so later changes through either
        /// reference are seen by both; a null collection makes every property access throw.
        /// </summary>
        public SplitterEventArgs(SplitterEventType eventType, NameValueCollection args)
        {
            this.eventType = eventType;
            this.args = args;
        }

        /// <summary>
        /// Used for start and completion events, which carry no per-file keys, so From, To and
        /// ErrorMessage then return null.
        /// </summary>
        public SplitterEventArgs(SplitterEventType task, String unsplitFolder, String splitFolder)
        {
            this.eventType = task;
            args["UnsplitFolder"] = unsplitFolder;
            args["SplitFolder"] = splitFolder;
        }

        public SplitterEventArgs(SplitterEventType task, String unsplitFolder, String splitFolder, String from, String to, bool success, String errorMsg)
        {
            this.eventType = task;
            args["UnsplitFolder"] = unsplitFolder;
            args["SplitFolder"] = splitFolder;
            args["From"] = from;
            args["To"] = to;
            args["Succeeded"] = success.ToString();
            args["ErrorMessage"] = errorMsg;
        }

        public SplitterEventType EventType
        {
            get { return eventType; }
        }

        public NameValueCollection Args
        {
            get { return args; }
        }

        public String UnsplitFolder
        {
            get
            {
                return args["UnsplitFolder"];
            }
            set
            {
                args["UnsplitFolder"] = value;
            }
        }
        public String SplitFolder
        {
            get
            {
                return args["SplitFolder"];
            }
            set
            {
                args["SplitFolder"] = value;
            }
        }

        public String From
        {
            get
            {
                return args["From"];
            }
        }
        public String To
        {
            get
            {
                return args["To"];
            }
        }
    

        /// <summary>
        /// Parses the stored "True" or "False" text; when Succeeded was never set, the lookup gives
        /// null and Convert.ToBoolean returns false, so start and completion events read as
        /// unsuccessful.
        /// </summary>
        public bool Successful
        {
            get
            {
                return Convert.ToBoolean(args["Succeeded"]);
            }
        }

        public String ErrorMessage
        {
            get
            {
                return args["ErrorMessage"];
            }
        }
    }
}
