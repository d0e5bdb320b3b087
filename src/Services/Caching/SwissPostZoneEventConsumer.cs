using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure.Cache;
using Nop.Services.Caching;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services.Caching
{
    /// <summary>
    /// Cache event consumer that clears cached shipping zones when a zone changes
    /// </summary>
    public class SwissPostZoneEventConsumer : CacheEventConsumer<SwissPostZone>
    {
        protected override async Task ClearCacheAsync(SwissPostZone entity)
        {
            await RemoveByPrefixAsync(ModelCacheEventConsumer.SwissPostZone_Pattern_PrefixCacheKey);
        }
    }
}
