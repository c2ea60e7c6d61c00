/*
 * Request for an application auth code, sent with action generate-auth-code. Construction creates
 * a random code verifier and sends only its SHA-256 challenge, in the PKCE S256 style, keeping the
 * verifier local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PriroTia.Client.WebSocket.Data
{
    public class GenerateAuthCode : MessageData
    {
        [JsonProperty("appID")]                 public string       AppID               { get; }
        [JsonIgnore]                            internal string     CodeVerifier        { get; }
        [JsonProperty("codeChallenge")]         public string       CodeChallenge       { get; }
        [JsonProperty("codeChallengeMethod")]   public string       CodeChallengeMethod => "S256";
        /// <summary>
        /// Null scopes or packs are left out of the JSON entirely; qrCode is always sent.
        /// </summary>
        [JsonProperty("scopes", NullValueHandling = NullValueHandling.Ignore)] public string[] Scopes { get; }
        [JsonProperty("packs", NullValueHandling = NullValueHandling.Ignore)] public string[] Packs { get; }
        [JsonProperty("qrCode")] public bool QrCode { get; }

        public GenerateAuthCode(string appID, IEnumerable<string> scopes = null, IEnumerable<string> packs = null, bool qrCode = false)
        {
            AppID = appID;
            Scopes = scopes?.ToArray();
            Packs = packs?.ToArray();
            QrCode = qrCode;

            // 32 random bytes encode to 44 Base64 characters with one '=' pad, which
            // CreateBase64Url trims to a 43-character verifier.
            var codeVerifierBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(codeVerifierBytes);

            CodeVerifier = CreateBase64Url(codeVerifierBytes);

            using var sha256 = SHA256.Create();
            // The challenge hashes the verifier's ASCII text, not the raw random bytes; the
            // 32-byte digest also becomes 43 characters.
            CodeChallenge = CreateBase64Url(sha256.ComputeHash(Encoding.ASCII.GetBytes(CodeVerifier)));
        }
        public GenerateAuthCode(string appID, bool qrCode = false) : this(appID, null, null, qrCode)
        {
        }

        /// <summary>
        /// Base64url without padding: strip '=' and swap '+' and '/' for '-' and '_'.
        /// </summary>
        private static string CreateBase64Url(byte[] bytes) => Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');

        public override LocalMessage Wrap() => new LocalMessage("generate-auth-code", this);
    }
}
