/*
 * Builds the parcel list for a Swiss Post rate request in one of two ways: one parcel per cart
 * line, or the whole order as one parcel that is split by weight when it is too heavy. Both ways
 * work out dimensions and weight through shared helpers and hand the numbers to
 * GetShipmentPackages. The primary store currency is looked up once and cached in
 * _primaryStoreCurrency for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Services.Shipping;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services
{
    /// <summary>
    /// Represents SwissPost client implementation
    /// </summary>
    public partial class SwissPostClient : ISwissPostClient
    {
        #region Methods

        /// <summary>
        /// Get SwissPost shipping packages and their cost based on the shopping cart
        /// </summary>
        /// <param name="packageItems">List of package items</param>
        /// <param name="customer">Customer</param>
        /// <param name="checkoutAttributesXml">Custom checkout attributes</param>
        /// <returns>List of SwissPost shipments</returns>
        private async Task<IList<NopShipmentPackage>> GetShipmentPackagesByOnePackageItemPerPackageAsync(IList<GetShippingOptionRequest.PackageItem> packageItems, 
            Customer customer, string checkoutAttributesXml)
        {
            var shipmentPackages = new List<NopShipmentPackage>();

            foreach (var packageItem in packageItems)
            {
                (decimal width, decimal length, decimal height) = await GetItemDimensionsAsync(packageItem.ShoppingCartItem, packageItem.Product);
                var weight = await GetProductWeightAsync(packageItem.ShoppingCartItem, packageItem.Product, customer);
                var unitWeight = await ConvertWeightToKgAsync(weight);

                // Each cart line gets its own parcels, built from its quantity and the dimensions
                // and weight of one unit.
                shipmentPackages.AddRange(CreateUnpackedPackages(packageItem.GetQuantity(), width, length, height, unitWeight));
            }

            var weightAttribute = await GetEstimatedStickersWeightAsync(checkoutAttributesXml);

            // Checkout option weight goes only onto the first parcel; with an empty cart there is
            // no parcel to carry it, so it is dropped.
            if (weightAttribute > 0 && shipmentPackages.Any())
            {
                var weightAttributeKg = await _measureService.ConvertFromPrimaryMeasureWeightAsync(weightAttribute, _measureWeight);
                // Rounds up to the next tenth with a floor of 0.1, e.g. 2.43 + 0.5 = 2.93, then
                // 29.3 becomes 30, giving 3.0.
                shipmentPackages[0].Weight = Math.Max(Math.Ceiling((shipmentPackages[0].Weight + weightAttributeKg) * 10) / 10, (decimal)0.1);
            }

            return shipmentPackages;
        }

        /// <summary>
        /// Get SwissPost shipping packages and their cost based on the shopping cart
        /// </summary>
        /// <param name="packageItems">List of package items</param>
        /// <param name="customer">Customer</param>
        /// <param name="checkoutAttributesXml">Custom checkout attributes</param>
        /// <returns>List of SwissPost shipments</returns>
        private async Task<IList<NopShipmentPackage>> GetShipmentPackageByWholeOrderAsync(IList<GetShippingOptionRequest.PackageItem> packageItems, 
            Customer customer, string checkoutAttributesXml)
        {
            var (width, length, height) = await GetPackageDimensionsAsync(packageItems);
            // Checkout option weight is passed in here, so it is part of the whole-order total
            // before any split.
            var weight = await ConvertWeightToKgAsync(await GetShippingOptionAsync(packageItems, customer, checkoutAttributesXml));

            //the whole order fits into one package
            if (weight <= MaxParcelWeightKg)
                return new[] { CreateNopPackage(width, length, height, weight) };

            //split the order weight into several packages
            var packagesCount = Convert.ToInt32(Math.Ceiling(weight / MaxParcelWeightKg));
            // Spreads the weight evenly and rounds each share up to a tenth, so the parcels
            // together never weigh less than the order, e.g. 45.1 over 2 parcels gives 22.55,
            // which becomes 22.6.
            var unitWeight = Math.Max(Math.Ceiling(weight / packagesCount * 10) / 10, (decimal)0.1);

            return CreateUnpackedPackages(packagesCount, width, length, height, unitWeight);
        }

        #endregion
    }
}
