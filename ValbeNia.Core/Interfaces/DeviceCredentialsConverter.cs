using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValbeNia.Core.Interfaces
{
    /// <summary>
    /// JSON converter for DeviceCredentials that reads only JSON objects and yields null for anything else.
    /// </summary>
    public class DeviceCredentialsConverter : JsonConverter<DeviceCredentials>
    {
        /// <summary>
        /// Loads the whole token first, so any non-object value such as a string, an array or null
        /// gives null instead of an error.
        /// </summary>
        public override DeviceCredentials? ReadJson(JsonReader reader, Type objectType, DeviceCredentials? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            
            if (token.Type == JTokenType.Object)
            {
                // ToObject uses a default serializer, not the one passed in, so settings on that
                // serializer are not applied here.
                return token.ToObject<DeviceCredentials>();
            }
            
            return null;
        }

        public override void WriteJson(JsonWriter writer, DeviceCredentials? value, JsonSerializer serializer)
        {
            // Written through a default serializer, as ReadJson reads, so this converter is not
            // picked again for the same value.
            JToken.FromObject(value!).WriteTo(writer);
        }
    }
}
