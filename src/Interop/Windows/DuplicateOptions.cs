/*
 * Combinable flags for the Windows DuplicateHandle options argument.
 */
namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public enum DuplicateOptions : uint
    {
        DUPLICATE_CLOSE_SOURCE = 0x00000001,
        DUPLICATE_SAME_ACCESS = 0x00000002,
    }
}
