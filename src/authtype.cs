/*
 * Internal enum with two values, login and logout, fixed at zero and one.
 */
namespace Core
{
    internal enum AuthType
    {
        login = 0,
        logout = 1,
    }
}
