/*
 * Settings shared across features: the last toast time and the targeted server stack.
 */
namespace IXVEVO.Omen.Core.Utilities
{
    using IXVEVO.Omen.Core.Common.Enums;

    public interface IOCCCommonStore
    {
        long LastToastNotificationSeenTimestamp { get; set; }

        ServerStack CurrentStack { get; }
    }
}
