/*
 * Decides whether the running agent should update by comparing its own assembly version with the
 * Minimum or Current key of a [Version] section in a Version.txt file fetched from a base URL. The
 * base URL arrives Base64-encoded with an RSA signature: VerifyAndDecodeUrl checks that signature
 * and yields the plain URL, and the two check methods take a plain base URL. Both checks fetch and
 * parse the file through GetVersionData and then compare versions. They differ in which key they
 * read and in how a failed fetch is reported: the minimum check returns false, while the current
 * check throws.
 */
using Agent.Common.Models;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Agent.Common
{
    public static class AutoUpdate
    {
        public static string CoreVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The signature covers the encoded text, not the decoded URL. The UTF-8 bytes of BaseUrl
        /// are verified as they arrive and only then decoded. On a bad signature the result is an
        /// empty string, so a caller can tell failure by an empty result.
        /// </summary>
        public static string VerifyAndDecodeUrl(AutoUpdateUrl url)
        {
            if (!VerifySignature(url.BaseUrl, url.Signature))
            {
                MessageBroker.Logger.LogWarning("Unable to verify auto update url with signature!");
                return string.Empty;
            }

            return DecodeBase64(url.BaseUrl);
        }

        /// <summary>
        /// Returns false both when the version file can't be fetched or parsed and when the agent
        /// is at or above Minimum, so a failed download never starts an update from this check.
        /// </summary>
        public static bool PerformMinimumAutoUpdateCheck(string baseUrl)
        {
            IniData iniData = GetVersionData(baseUrl);

            if (iniData == null)
            {
                return false;
            }

            if (!IsOlderThanMinimum(iniData, CoreVersion))
            {
                MessageBroker.Logger.LogInfo("Agent is not older than minimum version.");
                return false;
            }

            MessageBroker.Logger.LogInfo("Agent is older than minimum version. Beginning update process.");
            return true;
        }

        public static bool PerformCurrentAutoUpdateCheck(string baseUrl)
        {
            IniData iniData = GetVersionData(baseUrl);

            if (iniData == null)
            {
                // Unlike the minimum check, a failed download here reaches the caller as an
                // exception rather than as false.
                throw new Exception("Could not retrieve version data.");
            }

            if (!IsOlderThanCurrent(iniData, CoreVersion))
            {
                MessageBroker.Logger.LogInfo("Agent is not older than current version.");
                return false;
            }

            MessageBroker.Logger.LogInfo("Agent is older than current version. Beginning update process.");
            return true;
        }

        /// <summary>
        /// Any failure in download or parse is logged and yields null, so callers test for null
        /// instead of catching.
        /// </summary>
        private static IniData GetVersionData(string baseUrl)
        {
            IniData iniData = null;
            var webClient = new WebClient();
            try
            {
                // The file must sit directly under the base URL: a base of "X" is fetched as
                // "X/Version.txt".
                string content = webClient.DownloadString(baseUrl + "/" + "Version.txt");
                var iniParser = new IniDataParser();
                iniData = iniParser.Parse(content);
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogError("Unable to download and parse version information from url:" + baseUrl);
                MessageBroker.Logger.LogError(ex);
            }
            finally
            {
                webClient.Dispose();
            }

            return iniData;
        }

        private static bool IsOlderThanMinimum(IniData iniData, string appVersionString)
        {
            bool result = false;
            try
            {
                var appVersion = new Version(appVersionString);
                var minimumVersion = new Version(iniData["Version"]["Minimum"]);

                MessageBroker.Logger.LogInfo($"Comparing application versions. Runtime: {appVersion} Minimum: {minimumVersion}");
                result = appVersion < minimumVersion;
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogError("Could not read minimum version or application version.");
                MessageBroker.Logger.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// Same comparison as IsOlderThanMinimum but against the Current key, with the same false
        /// result on any read or parse error.
        /// </summary>
        private static bool IsOlderThanCurrent(IniData iniData, string appVersionString)
        {
            bool result = false;
            try
            {
                var appVersion = new Version(appVersionString);
                var currentVersion = new Version(iniData["Version"]["Current"]);

                MessageBroker.Logger.LogInfo($"Comparing application versions. Runtime: {appVersion} Current: {currentVersion}");
                result = appVersion < currentVersion;
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogError("Could not read current version or application version.");
                MessageBroker.Logger.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// Checks a PKCS#1 v1.5 RSA signature over the SHA-256 of the data's UTF-8 bytes, using the
        /// public key given below as XML. A signature that isn't valid Base64 makes Convert throw
        /// FormatException out of this method.
        /// </summary>
        private static bool VerifySignature(string data, string signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString("<RSAKeyValue><Modulus>rXypbGafupSTcltOgekhCFO+dMvMj4wqtunOZt4BozPcYycXFPXpQcd28+n3XN6qckd60/B5S2qF6BcQsC8bUh7YmQ2ChYBr2iUgnZyTuRpx7Htti18pPpFW+RoyInrn2ev7yDo7K4yG00p8LwPOPCaFPw7pLofYeswIWhmgkto5Qpruz/JXkIMA+KMcD405Eg7M4324wB084vgHNl43R1HU0RC6qv8qXvwUzmqjTBu8nT1lHADfr1S74QBbIGYMcHXZ+c8qoKL5vrIpVED8lwYfdgeP6DLaIdLboH4KsWGzSN9ex7y9syeh892/w/0q9WyW5ddLZGE7hHUlI8/icQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                return rsa.VerifyData(dataBytes, "SHA256", Convert.FromBase64String(signature));
            }
        }

        private static string DecodeBase64(string encoded)
        {
            byte[] encodedBytes = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(encodedBytes);
        }
    }
}
