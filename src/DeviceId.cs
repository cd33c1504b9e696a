/*
 * Provides an 8-character device id that stays the same across runs. The first read of Value loads
 * it from a device.id file in a folder under the user's application-data directory, or makes a
 * random one and saves it there. If any file step throws, an id hashed from the machine and user
 * names is returned instead and is not saved.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalraRa
{
    public static class DeviceId
    {
        private static string _id;

        /// <summary>
        /// Computed on the first read and cached in _id, so later reads in the process never touch
        /// the disk.
        /// </summary>
        public static string Value
        {
            get
            {
                if (_id == null) _id = LoadOrCreate();
                return _id;
            }
        }

        private static string LoadOrCreate()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "大阳条形码生成器");
                string file = Path.Combine(dir, "device.id");

                if (File.Exists(file))
                {
                    string s = File.ReadAllText(file).Trim();
                    // A stored value is reused only if, after trimming, it is exactly 8 uppercase
                    // letters or digits; anything else is replaced and the file overwritten.
                    if (s.Length == 8 && IsClean(s)) return s;
                }

                string id = Generate();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(file, id);
                return id;
            }
            catch
            {
                // Built from names rather than randomness, so repeated failures still give the
                // same id for the same machine and account.
                return StableFallback();
            }
        }

        private static bool IsClean(string s)
        {
            foreach (char c in s)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                if (!ok) return false;
            }
            return true;
        }

        private static string Generate()
        {
            byte[] b = new byte[8];
            using (var rng = new RNGCryptoServiceProvider()) { rng.GetBytes(b); }
            const string pool = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StringBuilder sb = new StringBuilder(8);
            // The pool has 32 characters and 256 is a multiple of 32, so each is equally likely; a
            // byte of 200 gives 200 % 32 = 8, which is 'J'.
            for (int i = 0; i < 8; i++) sb.Append(pool[b[i] % pool.Length]);
            return sb.ToString();
        }

        private static string StableFallback()
        {
            string src = Environment.MachineName + "|" + Environment.UserName;
            int h = 0;
            foreach (char c in src) h = unchecked(h * 31 + c);
            uint u = (uint)h;
            const string pool = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            StringBuilder sb = new StringBuilder(8);
            for (int i = 0; i < 8; i++)
            {
                // Takes the low 5 bits per character; the + 7 keeps later characters varying after
                // u has shifted down to small values. Example: u = 0 gives "AHHHHHHH".
                sb.Append(pool[(int)(u % 32)]);
                u = u / 32 + 7;
            }
            return sb.ToString();
        }
    }
}
