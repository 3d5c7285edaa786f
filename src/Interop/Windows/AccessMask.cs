/*
 * Windows standard access-right bits as combinable flags. The READ, WRITE and EXECUTE
 * standard-rights entries share READ_CONTROL's value, so ToString may print any of those names.
 */
using System;

namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    [Flags]
    public enum AccessMask : uint 
    { 
        DELETE = 0x00010000,
        READ_CONTROL = 0x00020000,
        WRITE_DAC = 0x00040000,
        WRITE_OWNER = 0x00080000,
        SYNCHRONIZE = 0x00100000,
        STANDARD_RIGHTS_REQUIRED = 0x000F0000,
        STANDARD_RIGHTS_READ = 0x00020000,
        STANDARD_RIGHTS_WRITE = 0x00020000,
        STANDARD_RIGHTS_EXECUTE = 0x00020000,
        STANDARD_RIGHTS_ALL = 0x001F0000,
        SPECIFIC_RIGHTS_ALL = 0x0000FFFF                
    }     
}
