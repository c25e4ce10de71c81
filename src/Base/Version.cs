using System;

namespace Base
{
    // A program version: the number compared for updates, the name shown, and the release branch.
    public class Version
    {
        public int MachineValue { get; private set; }
        public string DisplayValue { get; private set; }
        public string Branch { get; private set; }

        public Version(int machinevalue, string displayvalue, string branch)
        {
            MachineValue = machinevalue;
            DisplayValue = displayvalue;
            Branch = branch;
        }

        /// <summary>
        /// Values are stored unchecked. For example, "1.2", 120 and "stable" give "1.2 (120,
        /// stable)", and a null shows as empty.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}, {2})", DisplayValue, MachineValue, Branch);
        }
    }
}
