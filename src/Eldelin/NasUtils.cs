/*
 * Reports fixed answers: the three checks always return false, and Model always returns null, so
 * nothing here queries the machine.
 */
using System.Management;

namespace Eldelin
{
    public static class NasUtils
    {
        public static bool IsQnap
        {
            get
            {
                return false;
            }
        }

        public static bool IsSynology
        {
            get
            {
                return false;
            }
        }

        public static bool IsNas
        {
            get
            {
                return false;
            }
        }

        public static string Model
        {
            get
            {
                return null;
            }
        }
    }
}
