/*
 * Decodes one method reference from the broox image and binds it to a reflection MethodBase inside
 * the constructor. A record that cannot be bound fails at construction with InvalidBrooxException.
 * The record starts with a kind byte. The named form gives a declaring type ref, a method name and
 * a list of type refs. The resolve form, also used for any unrecognised kind byte, gives a module
 * ref and a metadata token that is resolved inside that module.
 */
using System;

namespace Zendazo.Runtime
{
    public class BrooxMethodRef
    {
        public BrooxMethodRef(BrooxLoader loader, int pos)
        {
            byte[] bytes = loader.BrooxBytes;
            Ptr = pos;
            var type = (BrooxMethodRefType)BinaryHelper.ReadByte(bytes, ref pos);
            switch (type)
            {
                case BrooxMethodRefType.Named:
                    {
                        // The declaring type ref is fetched through the loader cache, which
                        // decodes it recursively when it is first seen.
                        var ctype = loader.GetTypeRef(BinaryHelper.ReadFlexInt(bytes, ref pos)).Type;
                        var methodname = loader.GetString(BinaryHelper.ReadFlexInt(bytes, ref pos));
                        // These types are passed as the parameter-type signature for overload
                        // selection; a count of 0 selects the parameterless overload.
                        var generic_args = new System.Collections.Generic.List<System.Type>();
                        int gcount = BinaryHelper.ReadFlexInt(bytes, ref pos);
                        for (int i = 0; i < gcount; i++)
                        {
                            generic_args.Add(loader.GetTypeRef(BinaryHelper.ReadFlexInt(bytes, ref pos)).Type);
                        }
                        // ".ctor" is the reflection name of instance constructors, which
                        // GetConstructor finds by parameter types alone.
                        if (methodname == ".ctor")
                        {
                            Method = ctype.GetConstructor(generic_args.ToArray());
                        }
                        else
                        {
                            Method = ctype.GetMethod(methodname, generic_args.ToArray());
                        }
                        if (Method == null)
                        {
                            throw new InvalidBrooxException(string.Format("failed to resolve method {0} in {1}", methodname, ctype));
                        }
                    }
                    break;
                case BrooxMethodRefType.Resolve:
                default:
                    {
                        var module = loader.GetModuleRef(BinaryHelper.ReadFlexInt(bytes, ref pos));
                        var peReference = BinaryHelper.ReadFlexInt(bytes, ref pos);
                        // The token is resolved with empty generic type and method argument
                        // contexts.
                        Method = module.Module.ResolveMethod(peReference, new Type[] { }, new Type[] { });
                        if (Method == null)
                        {
                            throw new InvalidBrooxException(string.Format("failed to resolve method {0} in {1}", peReference, module.Module));
                        }
                    }
                    break;
            }
        }
        public int Ptr
        {
            get;
            private set;
        }

        public System.Reflection.MethodBase Method
        {
            get;
            private set;
        }
    }
}
