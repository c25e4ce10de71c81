/*
 * Decodes a module reference at Ptr and resolves it through the loader during construction,
 * keeping the resulting Assembly and Module. A leading mode byte selects the form. Mode 1 carries
 * an assembly name and a module name. Mode 0 carries a base name, a module index and a 16-byte
 * Guid token. Each form goes to its matching ResolveAssembly overload.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;

namespace Zendazo.Runtime {
    public class BrooxModuleRef {
        private Assembly _assembly;
        private Module _module;

        public BrooxModuleRef(BrooxLoader loader, int pos) {
            var arr = loader.BrooxBytes;
            this.Ptr = pos;
            int mode = BinaryHelper.ReadByte(arr, ref pos);
            if (mode == 1) {
                var asm = loader.GetString(BinaryHelper.ReadFlexInt(arr, ref pos)); //asm name string pos
                var mod = loader.GetString(BinaryHelper.ReadFlexInt(arr, ref pos)); //mod name string pos
                loader.ResolveAssembly(asm, mod, out _assembly, out _module);
            }
            else {
                // Debug.Assert is compiled out of release builds, where any mode other than 1 is
                // read with this layout.
                Debug.Assert(mode == 0);
                var basename = loader.GetString(BinaryHelper.ReadFlexInt(arr, ref pos));    //basename string pos
                int moddex = BinaryHelper.ReadFlexInt(arr, ref pos); //module index
                Guid token = BinaryHelper.ReadGuid(arr, ref pos);
                loader.ResolveAssembly(basename, moddex, token, out _assembly, out _module);
            }
        }


        public int Ptr {
            get;
            private set;
        }

        public Assembly Assembly {
            get {
                return _assembly;
            }
        }

        public Module Module {
            get {
                return _module;
            }
        }
    }
}
