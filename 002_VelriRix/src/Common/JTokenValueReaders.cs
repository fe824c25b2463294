using Newtonsoft.Json.Linq;
using System;

namespace VelriRix.Common
{
    // Reads a job setting of jobs.json, falling back to the given default when the key is missing or of another type.
    public static class JTokenValueReaders
    {
        public static bool GetBool(this JObject job, string key, bool defaultValue)
        {
            JToken token = job[key];
            return token != null && token.Type == JTokenType.Boolean ? token.Value<bool>() : defaultValue;
        }

        public static DateTime GetDateTime(this JObject job, string key, DateTime defaultValue)
        {
            JToken token = job[key];
            if (token != null && token.Type == JTokenType.Date)
            {
                return token.Value<DateTime>();
            }
            return token != null && token.Type == JTokenType.String && DateTime.TryParse(token.ToString(), out DateTime parsed) ? parsed : defaultValue;
        }

        public static string GetString(this JObject job, string key, string defaultValue)
        {
            JToken token = job[key];
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToString();
        }
    }
}
