/*
 * Encodes command results for standard output, decodes base64 JSON input, and derives or inspects
 * CNG key names built from certificate thumbprints. Encoding and decoding share one lazily built
 * JsonSerializerOptions: camelCase, nulls omitted and enums written as strings.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Melsano.Cylenor.CertTool
{
    static class Util
    {
        private static JsonSerializerOptions _jsonOptions;
        static JsonSerializerOptions jsonOptions => _jsonOptions ?? (_jsonOptions = getJsonOptions());

        /// <summary>
        /// Serializes by runtime type, so the object in Result keeps all its members. Unless
        /// plainText is set, the JSON is base64 encoded and ended with a newline, making each
        /// record a single line a reader can split on '\n'.
        /// </summary>
        public static byte[] EncodeResult(CommandResult result, bool plainText = false)
        {
            var jsonString = JsonSerializer.Serialize(result, result.GetType(), jsonOptions);
            var jsonBytes = Encoding.UTF8.GetBytes(jsonString);

            if (!plainText)
            {
                jsonBytes = Encoding.UTF8.GetBytes(Convert.ToBase64String(jsonBytes) + "\n");
            }

            return jsonBytes;
        }

        /// <summary>
        /// Inverse of the non-plain encoding: base64 first, then UTF-8 JSON. Any failure, including
        /// a null line from ended input, is rethrown as one exception with the cause inside.
        /// </summary>
        public static T DecodeObject<T>(string base64)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)), jsonOptions);
            }
            catch (Exception e)
            {
                throw new Exception("Error decoding object", e);
            }
        }

        private static JsonSerializerOptions getJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        public static string FormatKeyId(string keyIdPrefix, X509Certificate2 certificate)
        {
            return keyIdPrefix + certificate.Thumbprint.ToLower();
        }

        /// <summary>
        /// With no key id and the prefix "k-", the result is "k-" followed by the lowercase
        /// 40-digit thumbprint. With neither, null is returned.
        /// </summary>
        public static string GetKeyId(string keyId, string keyIdPrefix, X509Certificate2 cert)
        {
            if (!string.IsNullOrEmpty(keyId))
            {
                return keyId;
            }

            if (!string.IsNullOrEmpty(keyIdPrefix))
            {
                return FormatKeyId(keyIdPrefix, cert);
            }

            return null;
        }

        /// <summary>
        /// True only when keyId is longer than 40 characters and its last 40 are hex digits; the
        /// candidate is those 40. For example, "key-" plus a thumbprint yields the thumbprint,
        /// while a bare 40-digit thumbprint returns false.
        /// </summary>
        public static bool KeyIdLooksLikeThumbprintSuffixed(string keyId, out string thumbprintCandidate)
        {
            thumbprintCandidate = null;

            // 40 chars long for the thumbprint and the regexp match
            var thumbprintLength = 40;

            if (String.IsNullOrEmpty(keyId) || keyId.Length <= thumbprintLength)
            {
                return false;
            }

            var suffix = keyId.Substring(keyId.Length - thumbprintLength, thumbprintLength);
            if (!Regex.IsMatch(suffix, "^([0-9a-fA-F]+)$"))
            {
                return false;
            }

            thumbprintCandidate = suffix;
            return true;
        }
    }
}
