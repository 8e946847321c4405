/*
 * Where a value is kept: Disk, Memory, or Both, which is 0 and so the default.
 */
using System;

namespace Pelrevio.Core.Enums;

public enum StorageLocation
{
    Both = 0,
    Disk = 1,
    Memory = 2
}
