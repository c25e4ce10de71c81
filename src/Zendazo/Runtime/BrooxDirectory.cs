/*
 * Indexes the broox directory record by namespace and key. The constructor decodes every entry
 * once into a two-level map from namespace to key to an (object kind, offset) pair, and lookups
 * then use only that map, not the bytes. The typed TryGet methods ask TryGetPtr for a fixed kind
 * and wrap the stored offset in the matching object, built on the shared loader. A name registered
 * under one kind is therefore not found when it is requested as another kind.
 */
using System.Collections.Generic;

namespace Zendazo.Runtime
{
    public class BrooxDirectory
    {
        private readonly BrooxLoader _loader;
        /// <summary>
        /// Outer key is the namespace string and inner key is the entry key; each tuple holds the
        /// entry's object kind and the offset of its record in the broox bytes.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, System.Tuple<BrooxObjectType, int>>> _dir = new Dictionary<string,Dictionary<string, System.Tuple<BrooxObjectType, int>>>();


        public BrooxDirectory(BrooxLoader loader, int pos)
        {
            _loader = loader;
            // Ptr keeps the record's start offset, because pos is advanced by every read below.
            Ptr = pos;
            byte[] bytes = _loader.BrooxBytes;
            // The record layout is an entry count followed by, for each entry, a namespace string
            // offset, a key string offset, one kind byte and the object's offset.
            int count = BinaryHelper.ReadFlexInt(bytes, ref pos);
            for (int i = 0; i < count; i++)
            {
                int nsptr = BinaryHelper.ReadFlexInt(bytes, ref pos);
                int keyptr = BinaryHelper.ReadFlexInt(bytes, ref pos);
                BrooxObjectType type = (BrooxObjectType)BinaryHelper.ReadByte(bytes, ref pos);
                int bint = BinaryHelper.ReadFlexInt(bytes, ref pos);
                // Strings are read through the loader's offset cache, so repeated namespace
                // offsets decode only once.
                var ns = loader.GetString(nsptr);
                var key = loader.GetString(keyptr);
                Dictionary<string, System.Tuple<BrooxObjectType, int>> byns;
                // The inner dictionary is created when the first key of a namespace is seen.
                if (!_dir.TryGetValue(ns, out byns))
                {
                    byns = _dir[ns] = new Dictionary<string, System.Tuple<BrooxObjectType, int>>();
                }
                // Plain assignment means a later entry with the same namespace and key overwrites
                // an earlier one, so the last entry wins.
                byns[key] = System.Tuple.Create(type, bint);
            }
        }

        public IEnumerable<string> GetNamespaces()
        {
            return _dir.Keys;
        }

        public IEnumerable<string> GetKeys(string ns)
        {
            // The dictionary indexer throws KeyNotFoundException for a namespace that is not
            // present; GetNamespaces lists the valid ones.
            return _dir[ns].Keys;
        }

        public int Ptr
        {
            get;
            private set;
        }

        /// <summary>
        /// Untyped lookup reports whatever kind is stored; on a miss both out values are zero and
        /// the result is false.
        /// </summary>
        public bool TryGetPtr(string ns, string key, out BrooxObjectType type, out int ret)
        {
            Dictionary<string, System.Tuple<BrooxObjectType, int>> byns;
            if (_dir.TryGetValue(ns, out byns))
            {
                System.Tuple<BrooxObjectType, int> p;
                if (byns.TryGetValue(key, out p))
                {
                    type = p.Item1;
                    ret = p.Item2;
                    return true;
                }
            }
            type = 0;
            ret = 0;
            return false;
        }

        public bool TryGetPtr(string ns, string key, BrooxObjectType type, out int ret)
        {
            Dictionary<string, System.Tuple<BrooxObjectType, int>> byns;
            if (_dir.TryGetValue(ns, out byns))
            {
                System.Tuple<BrooxObjectType, int> p;
                if (byns.TryGetValue(key, out p))
                {
                    // A kind mismatch is reported exactly like an absent key: ret is 0 and the
                    // result is false.
                    if (type == p.Item1)
                    {
                        ret = p.Item2;
                        return true;
                    }
                }
            }
            ret = 0;
            return false;
        }

        /// <summary>
        /// Each successful call constructs a fresh wrapper from the offset rather than going
        /// through the loader's caches.
        /// </summary>
        public bool TryGetFunction(string ns, string key, out BrooxFunction ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.Function, out p))
            {
                ret = new BrooxFunction(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }

        public bool TryGetCode(string ns, string key, out BrooxCode ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.Code, out p))
            {
                ret = new BrooxCode(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }

        public bool TryGetScope(string ns, string key, out BrooxScope ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.Scope, out p))
            {
                ret = new BrooxScope(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }

        public bool TryGetModuleRef(string ns, string key, out BrooxModuleRef ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.ModuleRef, out p))
            {
                ret = new BrooxModuleRef(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }

        public bool TryGetMethodRef(string ns, string key, out BrooxMethodRef ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.MethodRef, out p))
            {
                ret = new BrooxMethodRef(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }

        public bool TryGetTypeRef(string ns, string key, out BrooxTypeRef ret)
        {
            int p;
            if (TryGetPtr(ns, key, BrooxObjectType.TypeRef, out p))
            {
                ret = new BrooxTypeRef(_loader, p);
                return true;
            }
            ret = null;
            return false;
        }
    }
}
