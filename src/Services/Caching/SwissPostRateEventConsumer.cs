using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure.Cache;
using Nop.Services.Caching;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services.Caching
{
    /// <summary>
    /// Cache event consumer that clears cached shipping rates when a rate changes
    /// </summary>
    public class SwissPostRateEventConsumer : CacheEventConsumer<SwissPostRate>
    {
        protected override async Task ClearCacheAsync(SwissPostRate entity)
        {
            await RemoveByPrefixAsync(ModelCacheEventConsumer.SwissPostRate_Pattern_PrefixCacheKey);
        }
    }
}
