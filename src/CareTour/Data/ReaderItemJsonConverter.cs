/*
 * Lets Json.NET turn a JSON object into a ReaderItem and back. On reading, each property's token
 * type chooses the stored CLR type, and strings are tried as Guid, then DateTime, before they stay
 * text. On writing, every field is emitted, and null values become JSON null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CareTour.Data
{
    public class ReaderItemJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches only ReaderItem exactly, not derived types.
            return (objectType == typeof(ReaderItem));
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loads the whole object at once; a token that is not an object makes the load fail.
            JObject obj = JObject.Load(reader);
            ReaderItem item = new ReaderItem();
            foreach (JProperty prop in obj.Properties())
            {
                switch (prop.Value.Type)
                {
                    case JTokenType.Integer:
                        // Integers are read as the database gives them: Int32 when they fit, else
                        // Int64.
                        Int64 number = prop.Value.Value<Int64>();
                        // Small values fit Int32, so 5 is stored as Int32 5, while 3000000000
                        // exceeds Int32.MaxValue and stays Int64.
                        item[prop.Name] = (number >= Int32.MinValue && number <= Int32.MaxValue) ? (object)(Int32)number : number;
                        break;
                    case JTokenType.Float:
                        item[prop.Name] = prop.Value.Value<double>();
                        break;
                    case JTokenType.String:
                        String txt = prop.Value.Value<String>();
                        Guid guidValue;
                        DateTime dateValue;
                        // Guid is tried first, so a GUID-shaped string never becomes a date.
                        // DateTime.TryParse uses the current culture, so which strings become
                        // dates depends on the device settings.
                        if (Guid.TryParse(txt, out guidValue))
                        {
                            item[prop.Name] = guidValue;
                        }
                        else if (DateTime.TryParse(txt, out dateValue))
                        {
                            item[prop.Name] = dateValue;
                        }
                        else
                        {
                            item[prop.Name] = txt;
                        }
                        break;
                    case JTokenType.Boolean:
                        item[prop.Name] = prop.Value.Value<bool>();
                        break;
                    case JTokenType.Null:
                        item[prop.Name] = null;
                        break;
                    // Date tokens arrive when the reader has already parsed the string as a date,
                    // so they skip the string checks.
                    case JTokenType.Date:
                        item[prop.Name] = prop.Value.Value<DateTime>();
                        break;
                    // Arrays, nested objects and any other token type abort the whole read.
                    default:
                        throw new Exception(String.Format(
                            "ReaderItemJsonConverter: unhandled JTokenType \"{0}\"!",
                            prop.Value.Type));
                }
            }
            return item;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JObject obj = new JObject();

            ReaderItem item = value as ReaderItem;
            foreach (string propName in item.Fields)
            {
                // Null values are still written as an explicit JSON null, so the key survives a
                // round trip.
                if (item[propName] != null)
                {
                    // Guid values serialize as strings and DateTime values as dates, which
                    // ReadJson maps back to the same types.
                    obj[propName] = JToken.FromObject(item[propName]);
                }
                else
                {
                    obj[propName] = null;
                }
            }

            obj.WriteTo(writer);
        }
    }
}
