/*
 * DNS stack modes, with DNSOff set to -1 so the remaining modes count up from zero.
 */
namespace Core
{
    public enum DnsNetworkStackOption
    {
        DNSOff = -1,
        IPv4Only = 0,
        DualStack = 1,
        IndependentStacks = 2,
    }
}
