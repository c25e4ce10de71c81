/*
 * Reads a parameter record made of two flex references, a name string and a code block, advancing
 * the caller's pos so that the next record can follow directly.
 */
using System.Text;

namespace Zendazo.Runtime {
    public class BrooxParam {
        public string Name {
            get;
            private set;
        }

        public BrooxCode Code {
            get;
            private set;
        }

        public BrooxParam(BrooxLoader loader, ref int pos) {
            Name = loader.GetString(BinaryHelper.ReadFlexInt(loader.BrooxBytes, ref pos));
            Code = loader.GetCode(BinaryHelper.ReadFlexInt(loader.BrooxBytes, ref pos));
        }
    }
}
