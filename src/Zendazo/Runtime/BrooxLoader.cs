/*
 * Wraps an in-memory broox image. The constructor checks its length, magic bytes and version, then
 * reads the header fields, including the directory offset. Everything else is decoded lazily from
 * the same array by wrapper classes that get this loader and an offset. Offsets act as pointers,
 * with 0 meaning null. Strings and module, type and method references are cached by offset, so
 * each decodes once and is shared, while scopes, code and functions are rebuilt on every call. The
 * internal Resolve methods bind assembly names and module names or tokens to loaded reflection
 * objects. They try the default load context first and then each search path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zendazo.Runtime
{
    public class BrooxLoader
    {
        /// <summary>
        /// The whole image; every offset handled here and by the wrappers indexes into this array.
        /// </summary>
        private readonly byte[] _broox;
        private readonly DateTime _build_timestamp;
        private readonly int _version;
        private readonly Guid _build_guid;
        /// <summary>
        /// Offset of the directory record, read from the header; the directory itself is not parsed
        /// until Directory is first read.
        /// </summary>
        private readonly int _directoryptr;
        private readonly string[] _asmsearchpaths;
        private BrooxDirectory _directory = null;

        /// <summary>
        /// These caches are keyed by record offset, so the same offset always yields the same
        /// object while the loader lives.
        /// </summary>
        private Dictionary<int, string> _stringcache = new Dictionary<int, string>();
        private Dictionary<int, BrooxModuleRef> _modulecache = new Dictionary<int, BrooxModuleRef>();
        private Dictionary<int, BrooxMethodRef> _methodcache = new Dictionary<int, BrooxMethodRef>();
        private Dictionary<int, BrooxTypeRef> _typecache = new Dictionary<int, BrooxTypeRef>();

        public BrooxLoader(byte[] brooxBytes, IEnumerable<string> asmsearchpaths)
        {
            // The search paths are copied once, so later changes to the caller's sequence have no
            // effect.
            _asmsearchpaths = asmsearchpaths.ToArray();
            _broox = brooxBytes;
            // Anything under 32 bytes is rejected before the magic or any header field is read.
            if (_broox.Length < 32)
            {
                throw new InvalidBrooxException("Broox file is too short");
            }
            if (_broox[0] != 'B' || _broox[1] != 'R' || _broox[2] != 'O' || _broox[3] != 'O')
            {
                throw new InvalidBrooxException("Excpected 'ZENDAZO' at file start");
            }
            // Header fields follow the four magic bytes in this order: version, build timestamp,
            // build GUID, directory offset.
            int pos = 4;
            _version = BinaryHelper.ReadInteger(_broox, ref pos);
            // Only version 1 is accepted; any other value stops loading here.
            if (_version != 1)
            {
                throw new InvalidBrooxException("Unsupported broox version: " + _version.ToString());
            }
            _build_timestamp = BinaryHelper.ReadDateTime(_broox, ref pos);
            _build_guid = BinaryHelper.ReadGuid(_broox, ref pos);
            _directoryptr = BinaryHelper.ReadInteger(_broox, ref pos);
        }

        public DateTime BuildTimestamp
        {
            get
            {
                return _build_timestamp;
            }
        }

        public Guid BuildGuid
        {
            get
            {
                return _build_guid;
            }
        }

        public int Version
        {
            get
            {
                return _version;
            }
        }

        public BrooxDirectory Directory
        {
            get
            {
                // The directory is parsed on first access and the same instance is returned
                // afterwards.
                return _directory != null ? _directory : _directory = new BrooxDirectory(this, _directoryptr);
            }
        }

        internal void ResolveModule(Assembly assembly, string modulename, out Module module)
        {
            // Assembly.GetModule returns null when no module has that name, and that case is
            // reported as an incompatibility.
            module = assembly.GetModule(modulename);
            if (module == null)
            {
                throw new InvalidBrooxException(string.Format("Broox + Assembly {0} are incompatible", assembly));
            }
        }

        internal void ResolveModule(Assembly assembly, int moduletok, Guid moduleuuid, out Module module)
        {
            module = null;
            foreach (var m in assembly.GetModules())
            {
                // The module is matched by metadata token first, and then the match must also
                // carry the recorded module version id.
                if (m.MetadataToken == moduletok)
                {
                    // A module version id is regenerated on every compilation, so a mismatch means
                    // the assembly was rebuilt after the broox image was produced.
                    if (m.ModuleVersionId != moduleuuid)
                    {
                        throw new InvalidBrooxException(string.Format("Broox + Assembly {0} don't match. Recompile your zendazo against the updated assembly", assembly));
                    }
                    module = m;
                    return;
                }
            }
            // Reached when no module in the assembly has the recorded token.
            throw new InvalidBrooxException(string.Format("Broox + Assembly {0} don't match. Recompile your zendazo against the updated assembly", assembly));
        }

        internal void ResolveAssembly(string assemblyname, string modulename, out Assembly assembly, out Module module)
        {
            // The default load context is tried first, by assembly name.
            try
            {
                assembly = System.Reflection.Assembly.Load(assemblyname);
                ResolveModule(assembly, modulename, out module);
                return;
            }
            catch (FileNotFoundException)
            {
            }
            // Search paths are tried in order, and only FileNotFoundException moves on to the next
            // one. An InvalidBrooxException from a module mismatch is not caught, so it ends the
            // search at the first assembly file found.
            foreach (var prefix in _asmsearchpaths)
            {
                try
                {
                    // The path is the prefix joined with the assembly name plus ".dll"; for
                    // example, prefix "lib" and name "Foo" give "lib/Foo.dll".
                    assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(prefix, assemblyname + ".dll"));
                    ResolveModule(assembly, modulename, out module);
                    return;
                }
                catch (FileNotFoundException)
                {
                }
            }
            // Thrown only after the default load and every search path have failed to find a file.
            throw new InvalidBrooxException(string.Format("Couldn't find assembly '{0}' (modulename={1})", assemblyname, modulename));
        }

        /// <summary>
        /// Same search order as the name-based overload, but the module is verified by metadata
        /// token and version id.
        /// </summary>
        internal void ResolveAssembly(string assemblyname, int moduletok, Guid moduleuuid, out Assembly assembly, out Module module)
        {
            try
            {
                assembly = System.Reflection.Assembly.Load(assemblyname);
                ResolveModule(assembly, moduletok, moduleuuid, out module);
                return;
            }
            catch (FileNotFoundException)
            {
            }
            foreach (var prefix in _asmsearchpaths)
            {
                try
                {
                    assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(prefix, assemblyname + ".dll"));
                    ResolveModule(assembly, moduletok, moduleuuid, out module);
                    return;
                }
                catch (FileNotFoundException)
                {
                }
            }
            throw new InvalidBrooxException(string.Format("Couldn't find assembly '{0}' (moduletok={1} uuid={2})", assemblyname, moduletok, moduleuuid));
        }

        public string GetString(int ptr)
        {
            // Offset 0 is the null string and never enters the cache.
            if (ptr == 0) return null;
            string ret;
            int pos = ptr;
            if (!_stringcache.TryGetValue(ptr, out ret))
            {
                // The decoded text is interned, so equal strings stored at different offsets still
                // come back as one string instance.
                ret = _stringcache[ptr] = string.Intern(BinaryHelper.ReadString(this._broox, ref pos));
            }
            return ret;
        }

        public BrooxScope GetScope(int ptr)
        {
            // Scopes, code and functions are not cached; each call builds a new wrapper.
            return ptr == 0 ? null : new BrooxScope(this, ptr);
        }

        public BrooxCode GetCode(int ptr)
        {
            return ptr == 0 ? null : new BrooxCode(this, ptr);
        }

        public BrooxFunction GetFunction(int ptr)
        {
            return ptr == 0 ? null : new BrooxFunction(this, ptr);
        }

        public BrooxModuleRef GetModuleRef(int ptr)
        {
            if (ptr == 0) return null;
            BrooxModuleRef ret;
            // Caching lets nested references, such as type refs inside method refs, reuse one
            // resolved object instead of resolving again.
            if (!_modulecache.TryGetValue(ptr, out ret))
            {
                ret = _modulecache[ptr] = new BrooxModuleRef(this, ptr);
            }
            return ret;
        }

        public BrooxTypeRef GetTypeRef(int ptr)
        {
            if (ptr == 0) return null;
            BrooxTypeRef ret;
            if (!_typecache.TryGetValue(ptr, out ret))
            {
                ret = _typecache[ptr] = new BrooxTypeRef(this, ptr);
            }
            return ret;
        }

        public BrooxMethodRef GetMethodRef(int ptr)
        {
            if (ptr == 0) return null;
            BrooxMethodRef ret;
            if (!_methodcache.TryGetValue(ptr, out ret))
            {
                ret = _methodcache[ptr] = new BrooxMethodRef(this, ptr);
            }
            return ret;
        }

        /// <summary>
        /// The raw image is exposed only inside the assembly, so that wrapper classes can decode
        /// their own records.
        /// </summary>
        internal byte[] BrooxBytes
        {
            get { return _broox; }
        }

        public void Dispose()
        {
        }
    }
}
