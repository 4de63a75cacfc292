// Stand-in for SimpleJson: deserializing hands on to System.Text.Json.
using System.Text.Json;

namespace SimpleJson
{
    public static class SimpleJson
    {
        public static T DeserializeObject<T>(string json) => JsonSerializer.Deserialize<T>(json);
    }
}
