/*
 * Builds Year values from Json.NET objects by reading their "id" and "name" fields, and treats two
 * years as equal when their Ids match.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraVan
{
    public class Year : IEquatable<Year>
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public static implicit operator Year(JObject t)
        {
            return new Year()
            {
                Id = (Int32)t.GetValue("id"),
                Name = (String)t.GetValue("name")
            };
        }

        public static implicit operator Year(JToken t)
        {
            // Converts the token to a JObject, which the JObject operator above then turns into a
            // Year.
            return t.ToObject<JObject>();
        }

        public bool Equals(Year other)
        {
            return other != null && this.Id == other.Id;
        }
    }
}
