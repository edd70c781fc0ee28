/*
 * Defines three event message types, for error, information and debug text. Each one stamps Time
 * with the current UTC time whenever Text is set, so Time records the last assignment and not
 * construction. Error messages also carry a Fatal flag and the Exception.
 */
using System;

namespace Lorrator.Library.DataEntities.Messages.Events
{
    public class EventErrorMessage
    {

        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                // Until Text is first assigned, Time keeps default(DateTime).
                Time = DateTime.UtcNow;
            }
        }

        public DateTime Time { get; private set; }

        public bool Fatal { get; set; }

        public Exception Exception { get; set; }
    }

    public class EventInfoMessage
    {

        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                Time = DateTime.UtcNow;
            }
        }

        public DateTime Time { get; private set; }
    }

    public class EventDebugMessage
    {

        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                Time = DateTime.UtcNow;
            }
        }

        public DateTime Time { get; private set; }
    }
}
