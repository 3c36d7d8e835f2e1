/*
 * Server stacks a client can target; prod comes first, so it has value 0.
 */
namespace IXVEVO.Omen.Core.Common.Enums
{
    public enum ServerStack
    {
        prod,
        itg,
        dev,
    }
}
