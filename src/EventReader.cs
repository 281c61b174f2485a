/*
 * Reads one batch of events from a named event status parameter. The constructor finds the
 * parameter, subscribes and asks it to refresh. The first notification unsubscribes, wraps each
 * structure as an Event, records the local time and calls eventsRead.
 */
using System;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    internal class EventReader
    {
        private readonly Action _eventsRead;
        private readonly IEventStatusParameter _parameter;
        private readonly List<Event> _eventStructures = new List<Event>();
        /// <summary>
        /// MinValue marks that no batch has arrived; Events uses it to choose the message.
        /// </summary>
        private DateTime _timeStamp = DateTime.MinValue;

        internal EventReader(string eventParameterName, IParameterDocument parameterDocument, Action eventsRead)
        {
            _eventsRead = eventsRead;

            var parameterName = new ParameterName(eventParameterName);
            _parameter = parameterDocument.GetEventStatusParameter(parameterName);
            if (_parameter == null)
            {
                throw new ArgumentException("Event parameter cannot be found.");
            }

            _parameter.StatusChanged += EventStatusChanged;

            _parameter.UpdateValue();
        }

        internal EventValue Events
        {
            get
            {
                // The list is passed, not copied, so an EventValue taken early shows events added
                // later.
                return new EventValue(_timeStamp,
                                      _timeStamp == DateTime.MinValue ? "No events available." : string.Empty,
                                      _eventStructures);
            }
        }

        private void EventStatusChanged(IStructure[] values)
        {
            // Unsubscribing first keeps only the first batch; later status changes are ignored.
            _parameter.StatusChanged -= EventStatusChanged;

            _timeStamp = DateTime.Now;

            foreach (var eventValue in values)
            {
                _eventStructures.Add(new Event(_parameter, eventValue));
            }

            _eventsRead();
        }
    }
}
