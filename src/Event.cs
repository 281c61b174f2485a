/*
 * Turns one raw event structure into a table of named primitive values, read once in the
 * constructor from the attributes the event descriptor lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    public class Event
    {
        /// <summary>
        /// Default comparer, so lookups are case-sensitive; a descriptor naming an attribute twice
        /// makes Add throw ArgumentException.
        /// </summary>
        private readonly IDictionary<string, IConvertible> _eventAttribValues = new Dictionary<string, IConvertible>();

        internal Event(IEventStatusParameter eventParameter, IStructure eventData)
        {
            var eventDescriptor = eventParameter.Descriptor;

            // Extract each attribute
            foreach (var attrDescriptor in eventDescriptor.Attributes)
            {
                // Each attribute's data type must be a basic one, or the cast in the next
                // statement throws InvalidCastException.
                var attribValue = eventParameter.ExtractAttributeValue(eventData, attrDescriptor);

                // Convert to primitive
                _eventAttribValues.Add(attrDescriptor.Name, ((IBasicDataTypeDescriptor)attrDescriptor.DataTypeDescriptor).ConvertToPrimitive(attribValue));
            }
        }

        public IConvertible GetAttributeValue(string attributeName)
        {
            if (!_eventAttribValues.ContainsKey(attributeName))
            {
                throw new ArgumentException("Specified attribute name not found: " + attributeName);
            }

            return _eventAttribValues[attributeName];
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            foreach (var kvp in _eventAttribValues)
            {
                // Example: Code = 5 and Level = 2 build "Code - 5, Level - 2, " before the trim.
                stringBuilder.Append(kvp.Key + " - " + kvp.Value + ", ");
            }

            // Cuts off the trailing ", ". With no attributes the text stays empty.
            return stringBuilder.ToString(0, Math.Max(0, stringBuilder.Length - 2));
        }
    }
}
