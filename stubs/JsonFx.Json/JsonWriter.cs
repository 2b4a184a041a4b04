// Stand-in for the JsonFx.Json library, which no package registry serves: only the
// JsonWriter.Serialize that ServiceProxy calls, handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace JsonFx.Json
{
    public class JsonWriter
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
