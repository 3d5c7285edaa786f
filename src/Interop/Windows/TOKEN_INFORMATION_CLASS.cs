/*
 * Lists GetTokenInformation classes; TokenUser keeps the Windows value 1.
 */
namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
    }
}
