/*
 * Decodes one type reference from the broox image into a System.Type inside the constructor. A
 * leading kind byte selects the form. The named form gives a module ref, a type name and a list of
 * generic argument type refs, and closes the generic type when any arguments are present. The
 * resolve form, also used for unrecognised kinds, gives a module ref, a metadata token and
 * argument refs that serve as the generic context. Argument refs go back through the loader's type
 * cache, so nested generics decode recursively and share resolved types.
 */
namespace Zendazo.Runtime
{
    public class BrooxTypeRef
    {
        public BrooxTypeRef(BrooxLoader loader, int pos)
        {
            byte[] bytes = loader.BrooxBytes;
            Ptr = pos;
            var type = (BrooxTypeRefType)BinaryHelper.ReadByte(bytes, ref pos);
            switch (type)
            {
                case BrooxTypeRefType.Named:
                    {
                        var module = loader.GetModuleRef(BinaryHelper.ReadFlexInt(bytes, ref pos));
                        var typename = loader.GetString(BinaryHelper.ReadFlexInt(bytes, ref pos));
                        var generic_params = new System.Collections.Generic.List<System.Type>();
                        int gcount = BinaryHelper.ReadFlexInt(bytes, ref pos);
                        for (int i = 0; i < gcount; i++)
                        {
                            // Each argument is itself a type ref, so an argument such as a generic
                            // list type is decoded before the outer type.
                            generic_params.Add(loader.GetTypeRef(BinaryHelper.ReadFlexInt(bytes, ref pos)).Type);
                        }
                        // Module.GetType returns null for an unknown name, so the name must be the
                        // full reflection name found in that module.
                        Type = module.Module.GetType(typename);
                        if (Type == null)
                        {
                            throw new InvalidBrooxException("Type not found: " + typename);
                        }
                        if (generic_params.Count > 0)
                        {
                            // An open definition is closed with the decoded arguments; for
                            // example, a one-parameter definition with int as its argument becomes
                            // the type closed over int.
                            Type = Type.MakeGenericType(generic_params.ToArray());
                        }
                        if (Type == null)
                        {
                            throw new InvalidBrooxException("Type could not be instantiated: " + typename);
                        }
                    }
                    break;
                case BrooxTypeRefType.Resolve:
                default:
                    {
                        var module = loader.GetModuleRef(BinaryHelper.ReadFlexInt(bytes, ref pos));
                        var peReference = BinaryHelper.ReadFlexInt(bytes, ref pos);
                        var generic_params = new System.Collections.Generic.List<System.Type>();
                        int gcount = BinaryHelper.ReadFlexInt(bytes, ref pos);
                        for (int i = 0; i < gcount; i++)
                        {
                            generic_params.Add(loader.GetTypeRef(BinaryHelper.ReadFlexInt(bytes, ref pos)).Type);
                        }
                        // Here the arguments are only the generic type context for the token and
                        // are not applied with MakeGenericType.
                        Type = module.Module.ResolveType(peReference, generic_params.ToArray(), new System.Type[] { });
                    }
                    break;
            }
        }

        public int Ptr
        {
            get;
            private set;
        }

        public System.Type Type
        {
            get;
            private set;
        }
    }
}
