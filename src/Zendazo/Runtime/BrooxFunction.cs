/*
 * Describes a function record at Ptr in the loader's bytes; the record is decoded on the first
 * access to any property other than Ptr. It holds a const flag byte, a flex reference to the name
 * string, a flex parameter count followed by that many parameter records, and then flex references
 * to a scope and a code block, each resolved through the loader.
 */
using System.Text;
using System.Diagnostics;

namespace Zendazo.Runtime {
    public class BrooxFunction {
        private readonly BrooxLoader _loader;

        private BrooxCode _code;
        private string _name;
        private bool _isconst;
        private BrooxScope _scope;
        private BrooxParam[] _params;

        public BrooxFunction(BrooxLoader loader, int pos) {
            _loader = loader;
            this.Ptr = pos;
        }

        /// <summary>
        /// _code doubles as the loaded flag and is assigned last, so if an earlier read throws, the
        /// next property access starts over from Ptr.
        /// </summary>
        private void _EnsureLoaded() {
            if (_code != null)
                return;
            int pos = Ptr;
            byte[] barr = _loader.BrooxBytes;
            _isconst = BinaryHelper.ReadBoolean(barr, ref pos);
            _name = _loader.GetString(BinaryHelper.ReadFlexInt(barr, ref pos));
            int count = BinaryHelper.ReadFlexInt(barr, ref pos);
            _params = new BrooxParam[count];
            for (int i = 0; i < count; ++i) {
                _params[i] = new BrooxParam(_loader, ref pos);
            }
            _scope = _loader.GetScope(BinaryHelper.ReadFlexInt(barr, ref pos));
            _code = _loader.GetCode(BinaryHelper.ReadFlexInt(barr, ref pos));
        }

        public int Ptr {
            get;
            private set;
        }

        public bool IsConst {
            get {
                _EnsureLoaded();
                return _isconst;
            }
        }

        public string Name {
            get {
                _EnsureLoaded();
                return _name;
            }
        }

        public BrooxParam[] Params {
            get {
                _EnsureLoaded();
                return _params;
            }
        }

        public BrooxCode Code {
            get {
                _EnsureLoaded();
                Debug.Assert(_code != null);
                return _code;
            }
        }

        public BrooxScope Scope {
            get {
                _EnsureLoaded();
                return _scope;
            }
        }
    }
}
