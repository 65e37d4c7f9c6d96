using System;

namespace SQLite
{
    /// <summary>
    /// Values are combined bitwise when a database is opened, for example ReadWrite | Create for a
    /// file that may not exist yet.
    /// </summary>
    [Flags]
    // These values are defined by SQLite's sqlite3.h. They are reproduced here for code comprehension purposes and should not need to change..
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1, 
        ReadWrite = 2,
        Create = 4,
        NoMutex = 0x8000,
        FullMutex = 0x10000,
        SharedCache = 0x20000,
        PrivateCache = 0x40000,
        /// <summary>
        /// The four protection values are not single bits, since 0x00300000 equals 0x00100000 |
        /// 0x00200000, so check them by comparing the masked value rather than testing each bit.
        /// </summary>
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }
}
