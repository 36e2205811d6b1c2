/*
 * Holds one scheduled course event built from a JSON object, with a computed duration and label;
 * equality compares Id only.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SyraVan
{
    public class Event : IEquatable<Event>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Hours between start and end, e.g. 09:00 to 10:30 gives 1.5.
        /// </summary>
        public double Duration => (EndTime - StartTime).TotalHours;
        public string EventCode { get; set; }
        public string DateName => StartTime.Date.ToShortDateString() + " - " + Name;
        public Course Course { get; set; }

        public static implicit operator Event(JObject t) => new Event
        {
            Id = (int)t.GetValue("id"),
            Name = (string)t.GetValue("name"),
            StartTime = DateTime.Parse((string)t.GetValue("start_timestamp")),
            EndTime = DateTime.Parse((string)t.GetValue("end_timestamp")),
            EventCode = (string)t.GetValue("event_code"),
            Course = t.GetValue("course")
        };

        /// <summary>
        /// A JToken is first converted to JObject, then goes through the JObject conversion above.
        /// </summary>
        public static implicit operator Event(JToken t) => t.ToObject<JObject>();

        public bool Equals(Event other) => other != null && Id.Equals(other.Id);
    }
}
