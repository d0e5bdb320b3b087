/*
 * Defines the cache keys for the plugin's full lists of rates and zones, each tied to a prefix
 * string that groups it with related cache entries.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure.Cache;

public class ModelCacheEventConsumer
{
    public const string SwissPostRate_Pattern_PrefixCacheKey = "melvevo.swisspostshipping.rate.";
    public const string SwissPostZone_Pattern_PrefixCacheKey = "melvevo.swisspostshipping.zone.";

    /// <summary>
    /// Expression-bodied, so each access builds a new CacheKey instance.
    /// </summary>
    public static CacheKey SwissPostRate_All_CacheKey => new CacheKey("MelveVo.SwissPostShipping.Rate.All", SwissPostRate_Pattern_PrefixCacheKey);

    public static CacheKey SwissPostZone_All_CacheKey => new CacheKey("MelveVo.SwissPostShipping.Zone.All", SwissPostZone_Pattern_PrefixCacheKey);
}
