using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxroRex.JSON
{
    public static class JSONValidator
    {
        /// <summary>
        /// True when the text is a JSON object, the only kind of message ProcessData takes.
        /// </summary>
        public static bool IsValidJson(string text)
        {
            try
            {
                return JToken.Parse(text) is JObject;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
