/*
 * Gives static access to the executable path, directory and found flag of the native tool named in
 * the field below, all read from a single ToolInfo shared by the class.
 */
using Base;

namespace Eldelin
{
    public static class CdParanoiaInfo
    {
        public static string Exe
        {
            get
            {
                return _info.Exe;
            }
        }

        public static string Dir
        {
            get
            {
                return _info.Dir;
            }
        }

        public static bool Found
        {
            get
            {
                return _info.Found;
            }
        }

        private static ToolInfo _info = new ToolInfo("cdparanoia", ToolInfo.ExecutableType.Native);
    }
}
