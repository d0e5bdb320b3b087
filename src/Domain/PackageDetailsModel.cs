/*
 * Package packing strategies and the pickup services available for a shipment.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

public enum PackingType
{
    PackByDimensions, PackByOneItemPerPackage, PackByVolume
}

public enum PickupService
{
    PickPost, MyPost24
}
