/*
 * Delegate type for a callback that takes no arguments and returns nothing.
 */
namespace Core
{
    public delegate void TriggerUserCheckFn();
}
