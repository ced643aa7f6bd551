/*
 * Holds four unsigned 32-bit words together as one mutable value.
 */
using System;

namespace welsaFen.Security.Cryptography
{
    struct ABCDStruct
    {
        /// <summary>
        /// Because this is a struct, assigning it copies all four fields.
        /// </summary>
        public UInt32 A;
        public UInt32 B;
        public UInt32 C;
        public UInt32 D;
    };
}
