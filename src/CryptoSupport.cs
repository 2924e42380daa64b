/*
 * Verifies signed licence responses and opens sealed payloads using two values embedded in the
 * assembly as manifest resources: an RSA public key in XML and a base64 payload key, both read
 * once when the class is first used. VerifyResponse checks an RSA signature over SignedBytes, so
 * whoever signs must build exactly the same bytes from the same fields. A payload is opened in two
 * steps: InspectPayload checks an HMAC over the header, IV and ciphertext and only then returns
 * the decoded header, and DecryptPayload then matches the version and decrypts. The MAC key and
 * the AES key both come from DeriveKey, an HMAC of the payload key over a purpose string that
 * includes the product, so a payload sealed for one product fails the MAC check under another.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DrabeVia.License
{
    /// <summary>
    /// Hashing, response signature checks and sealed payloads. The public verification key and
    /// the payload key are built into the DLL from RfKeyDirectory (see build.ps1).
    /// </summary>
    internal static class CryptoSupport
    {
        /// <summary>
        /// Empty when the resource is absent, and CreatePublicKey then returns null, so every
        /// VerifyResponse call returns false.
        /// </summary>
        private static readonly string PublicKeyXml = ReadBuildSecret("public-verification-key.xml");
        /// <summary>
        /// Stays null unless the resource decodes to exactly 32 bytes; while it is null,
        /// InspectPayload and therefore DecryptPayload always throw.
        /// </summary>
        private static readonly byte[] PayloadKey = ReadPayloadKey();

        public static bool BuildSecretsConfigured
        {
            // Builds a fresh RSA from the XML on every read, so this is true only when the XML
            // actually parses, not merely when it is present.
            get { return PayloadKey != null && CreatePublicKey() != null; }
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text.
        /// </summary>
        public static string HashText(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null hashes the same as an empty string; ToHex writes two lower-case digits per
                // byte, so the result is always 64 characters.
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
            }
        }

        /// <summary>
        /// Checks the base64 RSA PKCS#1 v1.5 SHA-256 signature over the response's other fields.
        /// </summary>
        public static bool VerifyResponse(RuntimeLicenseResponse response)
        {
            if (response == null || string.IsNullOrWhiteSpace(response.Signature))
            {
                return false;
            }
            try
            {
                // CreatePublicKey gives null when the XML is absent or does not parse; the using
                // statement accepts null, and the check below turns it into false.
                using (RSA rsa = CreatePublicKey())
                {
                    return rsa != null && rsa.VerifyData(SignedBytes(response), Convert.FromBase64String(response.Signature),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException)
            {
                // Only a FormatException, raised when the signature is not base64, is turned into
                // false here.
                return false;
            }
        }

        /// <summary>
        /// The signed text: the JSON array of every field but Signature, in declaration order.
        /// </summary>
        internal static byte[] SignedBytes(RuntimeLicenseResponse r)
        {
            // This array's order is the contract with the signer: moving, adding or dropping a
            // field changes the bytes, and no signature made over the old layout verifies any
            // more. Formatting.None leaves out whitespace, so both sides produce identical text;
            // for example, Authorized false and Code "x" make the text begin [false,"x", and null
            // strings appear as null.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new object[]
            {
                r.Authorized, r.Code, r.Message, r.ProductSlug, r.ProductName, r.InstallationId, r.RequestId,
                r.IssuedAtUnix, r.ExpiresAtUnix, r.GraceUntilUnix, r.LatestVersion, r.UpdateAvailable,
                r.Changelog, r.AccountUrl, r.ActiveActivations, r.MaximumActivations
            }, Formatting.None));
        }

        /// <summary>
        /// Authenticates a sealed payload (HEADER.IV.CIPHERTEXT.MAC, each part base64) for the
        /// product and returns its header.
        /// </summary>
        public static ProtectedPayloadMetadata InspectPayload(string product, string sealedText)
        {
            // Checked first, so a build without the key fails with a clear message rather than
            // inside the HMAC.
            if (PayloadKey == null)
            {
                throw new CryptographicException("This rf-license DLL holds no payload key.");
            }
            // Null is treated as empty; empty text splits into one part and is rejected below.
            string[] parts = (sealedText ?? "").Trim().Split('.');
            // Base64 never contains '.', so the dots can only be the three separators.
            if (parts.Length != 4)
            {
                throw new CryptographicException("The protected payload is not in the sealed format.");
            }
            // The MAC covers the first three parts exactly as written, dots included, before any
            // part is decoded, so the header is parsed only after the MAC matches.
            byte[] expected = ComputeMac(PayloadKey, product, parts[0] + "." + parts[1] + "." + parts[2]);
            byte[] actual;
            try { actual = Convert.FromBase64String(parts[3]); }
            catch (FormatException) { throw new CryptographicException("The protected payload MAC is not base64."); }
            // The loop visits every byte of the shorter array instead of stopping at the first
            // mismatch, and a length difference already sets bits here: a 32-byte expected MAC
            // against a 31-byte one starts at 32 ^ 31 = 63, which is not zero.
            int difference = expected.Length ^ actual.Length;
            for (int index = 0; index < expected.Length && index < actual.Length; index++)
            {
                difference |= expected[index] ^ actual[index];
            }
            if (difference != 0)
            {
                throw new CryptographicException("The protected payload failed authentication.");
            }
            // The header part is base64 of UTF-8 JSON; JSON null deserializes to null and is
            // turned into an error.
            return JsonConvert.DeserializeObject<ProtectedPayloadMetadata>(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])))
                ?? throw new CryptographicException("The protected payload header is empty.");
        }

        /// <summary>
        /// Inspects the payload, requires its header version to be the given version and returns
        /// the decrypted UTF-8 text.
        /// </summary>
        public static string DecryptPayload(string product, string version, string sealedText)
        {
            // After InspectPayload returns, the text is known to have four parts and a matching
            // MAC, so the second split below can index into it without further checks.
            ProtectedPayloadMetadata metadata = InspectPayload(product, sealedText);
            // The case-insensitive match agrees with CreateAes, which lower-cases the version
            // before deriving the key: a payload sealed for "1.0.0-RC" and requested as "1.0.0-rc"
            // passes here and gets the same AES key.
            if (!string.Equals(metadata.Version, version, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("The protected payload is sealed for version '" + metadata.Version + "'.");
            }
            string[] parts = sealedText.Trim().Split('.');
            using (Aes aes = CreateAes(PayloadKey, product, version, Convert.FromBase64String(parts[1])))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(parts[2]);
                // TransformFinalBlock removes the PKCS7 padding, and the remaining bytes are read
                // as UTF-8.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// HMAC-SHA256 of the sealed text before the MAC, keyed from the payload key and product.
        /// </summary>
        internal static byte[] ComputeMac(byte[] payloadKey, string product, string signedPart)
        {
            // The product is lower-cased, so "MyRes" and "myres" share a MAC key; a null product
            // throws here.
            using (HMACSHA256 hmac = new HMACSHA256(DeriveKey(payloadKey, "mac|" + product.ToLowerInvariant())))
            {
                // ASCII is enough because the signed part holds only base64 characters and dots.
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(signedPart));
            }
        }

        /// <summary>
        /// AES-256-CBC keyed from the payload key, the product and the lower-cased version.
        /// </summary>
        internal static Aes CreateAes(byte[] payloadKey, string product, string version, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A null version counts as empty; the key depends on both product and version, so only
            // the version used at sealing decrypts correctly.
            aes.Key = DeriveKey(payloadKey, "aes|" + product.ToLowerInvariant() + "|" + (version ?? "").ToLowerInvariant());
            // The IV comes from the sealed text; an IV that is not 16 bytes makes this setter
            // throw a CryptographicException.
            aes.IV = iv;
            return aes;
        }

        /// <summary>
        /// Each subkey is HMAC-SHA256(payloadKey, "rf-license|" + purpose), which is 32 bytes long;
        /// the "mac|" and "aes|" prefixes keep the MAC and AES inputs distinct for the same
        /// product.
        /// </summary>
        private static byte[] DeriveKey(byte[] payloadKey, string purpose)
        {
            using (HMACSHA256 hmac = new HMACSHA256(payloadKey))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes("rf-license|" + purpose));
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the XML is absent or does not parse; both callers
        /// treat null as unable to verify.
        /// </summary>
        private static RSA CreatePublicKey()
        {
            if (string.IsNullOrWhiteSpace(PublicKeyXml))
            {
                return null;
            }
            try
            {
                RSA rsa = RSA.Create();
                rsa.FromXmlString(PublicKeyXml);
                return rsa;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null for a missing resource, text that is not base64, or a key of any length other than
        /// 32 bytes.
        /// </summary>
        private static byte[] ReadPayloadKey()
        {
            try
            {
                byte[] key = Convert.FromBase64String(ReadBuildSecret("payload.key").Trim());
                return key.Length == 32 ? key : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The name must match the manifest resource name exactly; a missing resource gives an
        /// empty string rather than an exception.
        /// </summary>
        private static string ReadBuildSecret(string name)
        {
            using (Stream stream = typeof(CryptoSupport).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return "";
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Example: the bytes 0x0A and 0xFF give "0aff".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
