/*
 * Reads a scope entry's three fields up front (flex name reference, flex code reference, NoDeps
 * byte) and moves the caller's pos past them. The name and code are resolved through the loader
 * only on first use, and the results are cached.
 */
using System.Text;

namespace Zendazo.Runtime {
    public class BrooxScopeEntry {
        private BrooxLoader _loader;
        private int _codeptr;
        private int _nameptr;
        private string _name;
        private BrooxCode _code;

        /// <summary>
        /// Ptr records the entry's start before pos moves; when the constructor returns, pos points
        /// at the next entry.
        /// </summary>
        public BrooxScopeEntry(BrooxLoader loader, ref int pos) {
            _loader = loader;
            this.Ptr = pos;
            byte[] arr = _loader.BrooxBytes;
            this._nameptr = BinaryHelper.ReadFlexInt(arr, ref pos);
            this._codeptr = BinaryHelper.ReadFlexInt(arr, ref pos);
            this.NoDeps = BinaryHelper.ReadBoolean(arr, ref pos);
        }

        public int Ptr {
            get;
            private set;
        }

        public string Name {
            get {
                if (_name != null)
                    return _name;
                return _name = _loader.GetString(_nameptr);
            }
        }

        public BrooxCode Code {
            get {
                if (_code != null) {
                    return _code;
                }
                return _code = _loader.GetCode(_codeptr);
            }
        }

        public bool NoDeps {
            get;
            private set;
        }
    }
}
