using System;
using Microsoft.Win32;

namespace Remote
{
    using System.Windows.Forms;

    /// <summary>
	/// This class is used to limit usage of the program by "unregistered" devices
	/// </summary>
    public class Register
    {
        private const uint SEED_A = 128979;
        private static uint seed;

		/// <summary>
		/// Initialize the code generator with the default seed
		/// </summary>
        public static void Init()
        {
            Init(SEED_A);
        }
        public static void Init(uint seed)
        {
            // Codes depend on this seed, so Init must run before RegisterDevice. An uninitialized
            // seed stays 0 and yields different codes.
            Register.seed = seed;
        }
        /// <summary>
        /// Parses a registration code of the form "A&lt;number&gt;" and validates it
        /// </summary>
		/// <param name="id">Device ID</param>
        /// <param name="code">Registration code</param>
		/// <param name="date">Returns date to expire registration if unregistered</param>
        /// <returns>True if device is registered</returns>
        public static bool RegisterDevice(string id, string code, out DateTime date)
        {
            uint code2 = 0;
            try
            {
                if (char.ToUpper(code[0]) == 'A')
                {
                    code2 = uint.Parse(code.Substring(1));
                }
            }
            catch (Exception)
            {
            }
            // A null, empty, unprefixed or unparseable code leaves code2 at 0. Generated codes are
            // never 0, so it cannot match, but the grace-period date is still looked up.
            return RegisterDevice(id, code2, out date);
        }

		/// <summary>
		/// Validate the activation code. If the code is not valid, fetch (or start) the time
        /// to expiration for the activation grace period.
		/// </summary>
		/// <param name="id">Device ID</param>
        /// <param name="code">Registration code</param>
		/// <param name="date">Returns date to expire registration if unregistered</param>
		/// <returns>True if device is registered</returns>
        public static bool RegisterDevice(string id, uint code, out DateTime date)
        {
            // The id is normalized first, so differently spaced or cased forms share one stored
            // start date and one code.
            CleanHotSyncID(ref id);

            // look for start time
            RegistryKey rk = Registry.CurrentUser;
            // The key includes the product version, so each version keeps its own start dates.
            rk = rk.CreateSubKey("Software\\PrideDex\\HandShare\\" + Application.ProductVersion);

            RegistryKey rkStart = rk.CreateSubKey("NAMES");
            string start = (string) rkStart.GetValue(id);

            // do we have a start time yet, or is this a first time user
            if (start == null)
            {
                date = DateTime.Today;
                rkStart.SetValue(id, DateTime.Today.ToShortDateString());
            }
            else
            {
                // retrieve start time
                try
                {
                    date = DateTime.Parse(start);
                }
                catch (Exception e)
                {
                    // An unparseable stored date counts from today but is not rewritten.
                    date = DateTime.Today;
                    Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                    Console.Error.WriteLine("dt=" + start);
                }

                // user is trying to cheat - set time to expired
                if (DateTime.Compare(date.Date, DateTime.Today) > 0)
                {
                    // A start date later than today is backdated 14 days.
                    date = DateTime.Today.Subtract(new TimeSpan(14, 0, 0, 0, 0));
                }
            }

            // close registry
            rkStart.Close();
            rk.Close();

            // test code against palm id
            uint code2 = GenerateRegCode_A(id);
            if (code == code2)
                return true;

            // look for generic code 
            code2 = GenerateRegCode_A("*.*");
            // A code generated from the literal "*.*" is accepted for every device.
            if (code == code2)
                return true;

            return false;
        }

        /// <summary>
        /// Generate a unique code based on the palmID to limit #users
        /// This function is called for both unregistered and registered users
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <returns>32bit code based upon ID</returns>
        private static uint GenerateRegCode_A(string id)
        {
            uint num;
            int pos, len = id.Length;

            // Example: for id "AB" the first loop adds 65*1 + 66*2 = 197, the second adds 62*7 +
            // 63*8 = 938, and the length adds 2, giving seed + 1137. Unsigned sums wrap modulo
            // 2^32.
            num = seed;
            for (pos = 0; pos < len; pos++)
            {
                char c = id[pos];
                num += (uint) (c * (pos+1));
            }
            for (pos = 0; pos < len; pos++)
            {
                char c = id[pos];
                num += (uint) ((c-3) * (pos+7));
            }
            num += (uint) len;

            string val = num.ToString();
            // Replacing digits means a generated code never contains a 0 or 1 digit. For example,
            // 1024 becomes 7324.
            val = val.Replace('0', '3');
            val = val.Replace('1', '7');
            num = uint.Parse(val);

            return num;
        }

        /// <summary>
        /// Drops spaces, control characters and anything above 'z', and uppercases a-z, so "
        /// ab-1\n" becomes "AB-1".
        /// </summary>
        public static void CleanHotSyncID( ref string id )
        {
            int i, len, nChars;
            char[] chars = new char[128];
            len = id.Length;

            nChars = 0;
            for (i = 0; i < len; i++)
            {
                if (id[i] > ' ' && id[i] <= 'z')
                {
                    chars[nChars] = id[i];
                    if (chars[nChars] >= 'a' && chars[nChars] <= 'z')
                        chars[nChars] -= (char)32;
                    nChars++;
                }
            }

            id = new string(chars, 0, nChars);
        }
    }
}
