/*
 * Prints a Windows release name, chosen by matching the running system's major and minor version
 * numbers against a fixed list.
 */
using System;

namespace Eldelin {
    public class WinVersion {
        public static string OSVersion {
            get {
                Version os = Environment.OSVersion.Version;

                // Both numbers must match: 6.3 gives "Windows 8.1", and any unlisted pair, such as
                // 6.0, gives the unknown label.
                if (os.Major == 6 && os.Minor == 1) {
                    return "Windows 7";
                } else if (os.Major == 6 && os.Minor == 2) {
                    return "Windows 8";
                } else if (os.Major == 6 && os.Minor == 3) {
                    return "Windows 8.1";
                } else if (os.Major == 10 && os.Minor == 0) {
                    return "Windows 10";
                } else {
                    return "Windows (Unknown)";
                }
            }
        }

        public static void Main(string[] args) {
            Console.WriteLine(OSVersion);
        }
    }
}
