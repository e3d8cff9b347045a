using System;
using System.Text;
using System.Text.Json;

namespace EASendMail
{
    /// <summary>
    /// Reads the claims of an OAuth access token that is a JWT.
    /// </summary>
    internal static class JwtHelper
    {
        /// <summary>
        /// The JSON of the token's middle part (base64url); "" for a token that is no JWT.
        /// </summary>
        public static string DecodeJwtPayload(string token)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3)
            {
                return "";
            }
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        /// <summary>
        /// The raw JSON text of a top-level key (a string keeps its quotes); "" when absent.
        /// </summary>
        public static string GetJsonValue(string json, string key)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement value;
                    if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(key, out value))
                    {
                        return value.GetRawText();
                    }
                }
            }
            catch (JsonException)
            {
            }
            return "";
        }
    }
}
