/*
 * Bit flags for registry change notification filters, plus an OS bitness value that allows
 * unknown.
 */
using System;

namespace seltetra {
    [Flags]
    public enum RegChangeNotifyFilter {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }

    public enum OSArchitecture {
        OSUnknown = 0,
        OS64bit = 1,
        OS32bit = 2
    }
}
