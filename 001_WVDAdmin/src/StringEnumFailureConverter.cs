/*
 * Makes Json.NET enum reading lenient: a value that cannot be parsed yields DefaultValue and does
 * not throw.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WVDAdmin
{
    public class StringEnumFailureConverter<T> : StringEnumConverter
{
        public T DefaultValue { get; set; }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (JsonSerializationException)
            {
                // DefaultValue is default(T) unless it is set, which for an enum is its zero
                // value.
                return this.DefaultValue;
            }
        }
    }
}
