/*
 * Groups four unsigned 32-bit values as public mutable fields of a struct.
 */
using System.Security.Cryptography;

namespace welsaFen.Security.Cryptography
{
    #region Structs

    internal struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }

    #endregion
}
