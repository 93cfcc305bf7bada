using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace VoidCrewShipCustomizer
{
    /// <summary>
    /// Sharing a loadout as a short code: "SC1-" and then the loadout compressed and written out as text that is safe in messages and file names.
    /// The code carries the hull as well as the loadout.
    /// <para>
    /// The "SC0-" form (the same JSON, written out without the compression) is used when compressing fails, and is read as well.
    /// </para>
    /// </summary>
    internal static class ShareCodes
    {
        public const string Prefix = "SC1-";
        public const string PlainPrefix = "SC0-";

        public static string Make(string hullHex, HullConfig config)
        {
            // The hull travels inside the same JSON as the loadout, so one code is enough to bring
            // back both.
            string json = JsonConvert.SerializeObject(new Shared { Hull = hullHex, Config = config });
            byte[] raw = Encoding.UTF8.GetBytes(json);
            try
            {
                return Prefix + ToBase64Url(Deflate(raw));
            }
            catch (Exception e)
            {
                Log.Verbose($"Could not compress the share code, so it is longer: {e.Message}");
                // The uncompressed form keeps sharing working; TryRead reads both.
                return PlainPrefix + ToBase64Url(raw);
            }
        }

        /// <summary>
        /// Not anchored: a code is found anywhere in pasted text, and only the first is used. The
        /// body stops at the first character outside the base64url alphabet, so trailing
        /// punctuation is dropped.
        /// </summary>
        private static readonly Regex Code = new Regex(@"SC([01])-([A-Za-z0-9_-]+)");

        /// <summary>
        /// 32 hex digits, the ship guid's hex form.
        /// </summary>
        private static readonly Regex HullHex = new Regex("^[0-9A-Fa-f]{32}$");

        /// <summary>Longest base64 text a share code may be before its body is even touched.</summary>
        private const int MaxCodeLength = 40000;

        /// <summary>Longest text a share code is allowed to decompress to.</summary>
        private const int MaxJsonLength = 200000;

        public static bool TryRead(string text, out string hullHex, out HullConfig config, out string why)
        {
            hullHex = null;
            config = null;
            why = null;
            Match match = Code.Match(text ?? "");
            if (!match.Success)
            {
                why = "there is no share code on the clipboard (copy one first: they start with SC1-)";
                return false;
            }

            // Checked before decoding, so oversized input costs no work. 40000 characters decode
            // to at most 30000 bytes.
            if (match.Groups[2].Value.Length > MaxCodeLength)
            {
                why = "the share code is too long to be a loadout";
                return false;
            }

            try
            {
                byte[] bytes = FromBase64Url(match.Groups[2].Value);
                // Only SC1 bodies are compressed; SC0 bodies are the JSON bytes as they are.
                if (match.Groups[1].Value == "1") bytes = Inflate(bytes);
                string json = Encoding.UTF8.GetString(bytes);
                Shared shared = JsonConvert.DeserializeObject<Shared>(json);
                if (shared == null || shared.Config == null || string.IsNullOrEmpty(shared.Hull))
                {
                    why = "the share code is incomplete";
                    return false;
                }

                if (!HullHex.IsMatch(shared.Hull))
                {
                    why = "the share code is damaged (was all of it copied?)";
                    return false;
                }

                // Hex in either case names the same ship; it is kept in lower case from here on.
                hullHex = shared.Hull.ToLowerInvariant();
                config = shared.Config.Normalized();
                return true;
            }
            catch (Exception e)
            {
                Log.Verbose($"Could not read a share code: {e.Message}");
                why = "the share code is damaged (was all of it copied?)";
                return false;
            }
        }

        /// <summary>What a share code holds.</summary>
        private sealed class Shared
        {
            public int V = 1;
            public string Hull;
            public HullConfig Config;
        }

        private static byte[] Deflate(byte[] raw)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Compress))
                {
                    // Raw deflate, without a zlib or gzip header; Inflate expects the same.
                    deflate.Write(raw, 0, raw.Length);
                }

                // The deflate stream has to be closed before its output is complete.
                return stream.ToArray();
            }
        }

        /// <summary>Decompresses until the stream runs out, giving up once the text is longer than any loadout.</summary>
        private static byte[] Inflate(byte[] packed)
        {
            using (MemoryStream stream = new MemoryStream(packed))
            using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int n;
                // The size is checked after each 4096-byte chunk, so the output can pass
                // MaxJsonLength by less than one chunk before the throw. TryRead reports that as a
                // damaged code.
                while ((n = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Write(buffer, 0, n);
                    // A loadout is far smaller than this; text this large is not one.
                    if (result.Length > MaxJsonLength)
                        throw new InvalidDataException("too big for a loadout");
                }

                return result.ToArray();
            }
        }

        private static string ToBase64Url(byte[] bytes)
        {
            // Example: 4 bytes give "AAAAAA==" in base64 and "AAAAAA" here.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // A remainder of 2 or 3 restores the stripped padding. A remainder of 1 is not valid
            // base64, so FromBase64String throws and TryRead reports the code as damaged.
            switch (s.Length % 4)
            {
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
            }

            return Convert.FromBase64String(s);
        }
    }
}
