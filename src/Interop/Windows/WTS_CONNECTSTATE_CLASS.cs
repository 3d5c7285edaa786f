/*
 * Lists session connection states; WTSActive keeps the Windows value 0.
 */
namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive = 0,
    }
}
