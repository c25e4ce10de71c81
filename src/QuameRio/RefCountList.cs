/*
 * A List<T> carrying a public RefCount field that this class never changes.
 */
using System.Collections.Generic;

namespace QuameRio
{
    public class RefCountList<T> : List<T> 
    {
        public int RefCount;
    }
}
