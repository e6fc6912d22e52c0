/*
 * Reads and writes replay data as JSON through one shared Newtonsoft.Json serializer. Its
 * converter writes fixed-point values as plain numbers. The string and byte-array LoadFrom
 * overloads both end in the Stream overload.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Photon.Deterministic;

namespace Quantum
{
    /// <summary>JSON with the assets' type names, fixed-point values as numbers and defaults left out.</summary>
    public class JsonReplaySerializer : IReplaySerializer
    {
        /// <summary>
        /// Auto writes a $type name only where the runtime type differs from the declared one, so
        /// derived types round-trip; Ignore leaves out default-valued members, which then load back
        /// as defaults.
        /// </summary>
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            Converters = { new FPConverter() }
        });

        public T LoadFrom<T>(string text) => LoadFrom<T>(Encoding.UTF8.GetBytes(text));
        public T LoadFrom<T>(byte[] buffer) => LoadFrom<T>(new MemoryStream(buffer));

        public T LoadFrom<T>(Stream stream)
        {
            // Disposing the reader also closes the stream passed in.
            using var reader = new JsonTextReader(new StreamReader(stream));
            return Serializer.Deserialize<T>(reader);
        }

        public void SaveTo(object obj, Stream stream)
        {
            // Disposing the writer flushes it and closes the caller's stream.
            using var writer = new StreamWriter(stream);
            Serializer.Serialize(writer, obj);
        }

        class FPConverter : JsonConverter<FP>
        {
            public override void WriteJson(JsonWriter writer, FP value, JsonSerializer serializer) =>
                writer.WriteValue(value.AsDouble);

            public override FP ReadJson(JsonReader reader, Type objectType, FP existingValue, bool hasExistingValue,
                JsonSerializer serializer) => FP.FromDouble(Convert.ToDouble(reader.Value));
        }
    }
}
