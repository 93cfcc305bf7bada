/*
 * Turns a hull and its loadout into one pasteable string and back again. Make serializes the hull
 * hex and config to compact JSON, encodes it as UTF-8, deflates it and base64url-encodes it behind
 * SC1-. If compressing throws, it emits the uncompressed bytes behind SC0- instead. TryRead finds
 * the first code anywhere in the text, so chat text around it does no harm. It checks the length,
 * decodes, inflates only for SC1, then deserializes and checks the result. Every failure becomes
 * false plus a reason meant for the player.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace VoidCrewShipCustomizer
{
    // A loadout as one copyable string, so players can pass ship fits around:
    //
    //     SC1-<base64url of deflate of the JSON>
    //
    // The prefix is the version: SC0- holds the JSON uncompressed.
    internal static class ShareCodes
    {
        public const string Prefix = "SC1-";
        public const string PlainPrefix = "SC0-";      // if compressing ever fails on a machine

        private sealed class Shared
        {
            public string Hull;
            public HullConfig Config;
            public int V = 1;
        }

        public static string Make(string hullHex, HullConfig config)
        {
            string json = JsonConvert.SerializeObject(
                new Shared { Hull = hullHex, Config = config }, Formatting.None);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            try
            {
                return Prefix + ToBase64Url(Deflate(raw));
            }
            catch (Exception e)
            {
                Log.Verbose("Could not compress the share code, so it is longer: " + e.Message);
                return PlainPrefix + ToBase64Url(raw);
            }
        }

        /// <summary>
        /// Group 1 is the version digit and group 2 the payload. The character set is the same one
        /// ToBase64Url produces, and since the pattern is not anchored, the first match wins.
        /// </summary>
        private static readonly Regex Code = new Regex("SC([01])-([A-Za-z0-9_-]+)");

        public static bool TryRead(string text, out string hullHex, out HullConfig config,
                                   out string why)
        {
            hullHex = null;
            config = null;
            why = null;
            Match m = Code.Match(text ?? "");
            if (!m.Success)
            {
                why = "there is no share code on the clipboard (copy one first: they start with SC1-)";
                return false;
            }
            // This check comes before any decoding, so an oversized paste costs no base64 or
            // inflate work.
            if (m.Groups[2].Value.Length > MaxCodeLength)
            {
                why = "the share code is too long to be a loadout";
                return false;
            }

            try
            {
                byte[] raw = FromBase64Url(m.Groups[2].Value);
                // SC0 payloads are already plain JSON bytes, so they skip Inflate.
                if (m.Groups[1].Value == "1") raw = Inflate(raw);
                Shared shared = JsonConvert.DeserializeObject<Shared>(Encoding.UTF8.GetString(raw));
                // The JSON text "null" deserializes to a null object, so that case gets the same
                // message as missing fields.
                if (shared == null || shared.Config == null || string.IsNullOrEmpty(shared.Hull))
                {
                    why = "the share code is incomplete";
                    return false;
                }
                hullHex = shared.Hull;
                config = shared.Config.Normalized();
                return true;
            }
            catch (Exception e)
            {
                Log.Verbose("Could not read a share code: " + e.Message);
                why = "the share code is damaged (was all of it copied?)";
                return false;
            }
        }

        private static byte[] Deflate(byte[] raw)
        {
            using (MemoryStream bytes = new MemoryStream())
            {
                // The inner using must close the DeflateStream before ToArray runs; closing it
                // flushes the final compressed block, and without that the code would come out cut
                // short.
                using (DeflateStream zip = new DeflateStream(bytes, CompressionMode.Compress))
                    zip.Write(raw, 0, raw.Length);
                return bytes.ToArray();
            }
        }

        // A share code is a few hundred characters, so this cap only stops a pasted
        // file from being decompressed into something huge.
        private const int MaxCodeLength = 40000;
        /// <summary>
        /// This limit applies to the decompressed bytes. It is checked after each 4096-byte chunk,
        /// so output can pass it by less than one chunk before the InvalidDataException. TryRead
        /// catches that exception and reports a damaged code.
        /// </summary>
        private const int MaxJsonLength = 200000;

        private static byte[] Inflate(byte[] packed)
        {
            using (MemoryStream bytes = new MemoryStream(packed))
            using (DeflateStream zip = new DeflateStream(bytes, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                int n;
                while ((n = zip.Read(chunk, 0, chunk.Length)) > 0)
                {
                    output.Write(chunk, 0, n);
                    if (output.Length > MaxJsonLength) throw new InvalidDataException("too big for a loadout");
                }
                return output.ToArray();
            }
        }

        // URL-safe base64 without padding: fine to paste into chat, a URL or the
        // console alike.
        private static string ToBase64Url(byte[] bytes)
        {
            // Example: 5 bytes give "xxxxxxx=" in standard base64, which is trimmed to 7
            // characters; + and / become - and _.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // The padding is restored from the remainder: 7 characters (remainder 3) gain one '=',
            // and 6 (remainder 2) gain two. A remainder of 1 is never valid, so FromBase64String
            // throws and TryRead reports a damaged code.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }
    }
}
