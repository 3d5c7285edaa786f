/*
 * Windows HRESULT codes as a signed enum. Failure codes have the high bit set, so they need
 * unchecked casts and come out negative.
 */
namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public enum HRESULT : int
    {
        S_OK = 0,
        /// <summary>
        /// S_FALSE is a success code, so a check for success must test &lt; 0 rather than == S_OK.
        /// </summary>
        S_FALSE = 0x0000001,
        E_NOTIMPL = unchecked((int)0x80004001),
        E_ABORT = unchecked((int)0x80004004),
        E_FAIL = unchecked((int)0x80004005),
        E_UNEXPECTED = unchecked((int)0x8000FFFF),
        E_ACCESSDENIED = unchecked((int)0x80070005),
        E_INVALIDARG = unchecked((int)0x80070057),
        E_NOINTERFACE = unchecked((int)0x80004002),
        E_PENDING = unchecked((int)0x8000000A),
        STG_E_INVALIDFUNCTION = unchecked((int)0x80030001),
        STG_E_INVALIDPARAMETER = unchecked((int)0x80030057),
        STG_E_INVALIDFLAG = unchecked((int)0x800300FF),
        BG_E_NOT_FOUND = unchecked((int)0x80200001),
        SCHED_E_TASK_NOT_RUNNING = unchecked((int)0x8004130B)
    }
}
