/*
 * Reads a scope record: a flex entry count, then that many entries back to back, each advancing
 * the same local position.
 */
namespace Zendazo.Runtime
{
    public class BrooxScope
    {
        #region fields and properties

        private readonly BrooxLoader _loader;

        public int Ptr {
            get;
            private set;
        }

        public BrooxScopeEntry[] Entries {
            get;
            private set;
        }

        #endregion

        #region construction

        public BrooxScope(BrooxLoader loader, int pos)
        {
            
            _loader = loader;
            this.Ptr = pos;
            int count = BinaryHelper.ReadFlexInt(_loader.BrooxBytes, ref pos);
            Entries = new BrooxScopeEntry[count];
            for (int i = 0; i < count; ++i)
            {
                Entries[i] = new BrooxScopeEntry(loader, ref pos);
            }
        }

        private BrooxScope() {
            Ptr = 0;
            Entries = new BrooxScopeEntry[0];
        }

        /// <summary>
        /// A shared scope with Ptr 0 and no entries; it is built by the private constructor, so it
        /// has no loader.
        /// </summary>
        public static readonly BrooxScope Empty = new BrooxScope();

        #endregion




    }
}
