/*
 * Carries the time, message and events of one read to callers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obtanix.Automation
{
    public class EventValue
    {
        private readonly DateTime _timeStamp;
        private readonly string _errorMessage;
        /// <summary>
        /// Holds the caller's list itself, so later changes to that list show through Data and
        /// ToString.
        /// </summary>
        private readonly List<Event> _events;

        public EventValue(DateTime timeStamp, string errorMessage, List<Event> events)
        {
            _timeStamp = timeStamp;
            _errorMessage = errorMessage;
            _events = events;
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public Event[] Data
        {
            // A fresh array on each call; changing it leaves the held list untouched.
            get { return _events.ToArray(); }
        }

        public override string ToString()
        {
            if (_events.Count == 0)
            {
                return "No events";
            }

            var stringBuilder = new StringBuilder();

            foreach (var evt in _events)
            {
                // Each event is followed by a newline, so the text ends with one.
                stringBuilder.Append(evt + "\n");
            }

            return stringBuilder.ToString();
        }
    }
}
