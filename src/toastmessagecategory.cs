/*
 * Toast kinds SamlSessionManager sends as ints; values count up from zero.
 */
namespace Core
{
    public enum ToastMessageCategory
    {
        IdentityNoLongerAvailable,
        IdentityNowAvailable,
        IdentityDisabled,
        IdentityResumed
    }
}
