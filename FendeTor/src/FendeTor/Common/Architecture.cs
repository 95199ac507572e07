/*
 * Flags enum of processor architectures whose bits combine, so X86 | X64 gives 3.
 */
using System;

namespace FendeTor.Common
{
    [Flags]
    public enum Architecture
    {
        X86 = 1,
        X64 = 2
    }
}
