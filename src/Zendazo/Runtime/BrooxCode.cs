/*
 * Reads a code block header from the loader's shared bytes: a four-byte register count, then a
 * four-byte length, then the instructions. Ptr is the header's start and InitialPC the first
 * instruction byte. ByteCode is the whole shared array, so the block occupies InitialPC up to
 * InitialPC + Length.
 */
namespace Zendazo.Runtime
{
    public class BrooxCode
    {
        private readonly BrooxLoader _loader;

        public BrooxCode(BrooxLoader loader, int pos)
        {
            _loader = loader;
            Ptr = pos;
            RegisterCount = BinaryHelper.ReadInteger(loader.BrooxBytes, ref pos);
            Length = BinaryHelper.ReadInteger(loader.BrooxBytes, ref pos);
            InitialPC = pos;
            pos += Length;
        }

        public int Ptr
        {
            get;
            private set;
        }

        public int RegisterCount
        {
            get;
            private set;
        }

        public int InitialPC
        {
            get;
            private set;
        }

        public int Length
        {
            get;
            private set;
        }

        public byte[] ByteCode
        {
            get
            {
                return _loader.BrooxBytes;
            }
        }
    }
}
