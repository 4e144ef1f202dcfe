/*
 * Stores one SubscriptionVerifyCacheEntry, with load, save and clear operations.
 */
namespace GarveRa.Services.Services.Licensing
{
    public interface ISubscriptionVerifyCache
    {
        SubscriptionVerifyCacheEntry Load();
        void Save(SubscriptionVerifyCacheEntry entry);
        void Clear();
    }
}
