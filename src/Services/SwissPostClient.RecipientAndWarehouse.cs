/*
 * Builds a label recipient from an address and picks a warehouse to ship a product from.
 * BuildRecipientAsync fills names, address and contact fields within set length limits. For a
 * return label it leaves out phone and email. For pick-up delivery it puts the person first and
 * takes the zip and city from the request's pick-up point. GetFirstAvailableWarehouseIdAsync ranks
 * the product's inventory records by free stock in three passes.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services
{
    /// <summary>
    /// Implementation of HTTP client for SwissPost API
    /// </summary>
    public partial class SwissPostClient : ISwissPostClient
    {
        /// <summary>
        /// Performs an asynchronous build recipient data
        /// </summary>
        /// <param name="address">Customer address</param>
        /// <param name="isReturn">Whether the return address is needed</param>
        /// <param name="request">Data used to create a shipping label</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        private async Task<SwissPostLabelRecipient> BuildRecipientAsync(Address address, bool isReturn, GetCommonLabelRequest request)
        {
            // When no country is found, the country code ends up as an empty string.
            var country = await _countryService.GetCountryByAddressAsync(address);

            // Missing parts collapse, so a first name alone gives just that name without a
            // trailing space.
            var fullName = $"{address.FirstName}{' '}{address.LastName}".Trim();
            var company = (address.Company ?? string.Empty).Trim();

            // With a company, the company goes in Name1 and the person in Name2. Without one,
            // Name1 is the person and Name2 is null.
            var recipient = new SwissPostLabelRecipient
            {
                Name1 = TruncateField(ConvertNonWestern(company.Length > 0 ? company : fullName), 35),
                Name2 = company.Length > 0 && fullName.Length > 0 ? TruncateField(ConvertNonWestern(fullName), 35) : null,
                Zip = TruncateField((address.ZipPostalCode ?? string.Empty).Trim(), 10),
                City = TruncateField(ConvertNonWestern(address.City), 35),
                Country = (country?.TwoLetterIsoCode ?? string.Empty).ToUpperInvariant(),
                Phone = isReturn ? null : NormalizeOptionalField(address.PhoneNumber),
                Email = isReturn ? null : NormalizeOptionalField(TruncateField(address.Email, 160))
            };

            // A post-office-box line is kept whole as the street with no house number; otherwise
            // it is split.
            if (SwissPostShippingDefaults.IsPostOfficeBox(address.Address1))
            {
                recipient.Street = TruncateField(ConvertNonWestern(address.Address1), 35);
                recipient.HouseNo = null;
            }
            else
            {
                var (streetPart, housePart) = SwissPostShippingDefaults.SplitStreet(address.Address1);
                recipient.Street = TruncateField(ConvertNonWestern(streetPart), 35);
                recipient.HouseNo = NormalizeOptionalField(TruncateField(housePart, 10));
            }

            // Applies only to non-return labels with a pick-up point. The person's name goes
            // first, Name2 comes from the pick-up service and user, and the point's zip and city
            // replace the address values when present.
            if (!isReturn && !string.IsNullOrWhiteSpace(request.PickupPointId))
            {
                recipient.Name1 = TruncateField(ConvertNonWestern(fullName.Length > 0 ? fullName : company), 35);
                recipient.Name2 = SwissPostShippingDefaults.GetPickupName2(request.PickupService, request.PickupUserId);

                if (!string.IsNullOrWhiteSpace(request.PickupZip))
                    recipient.Zip = request.PickupZip.Trim();

                if (!string.IsNullOrWhiteSpace(request.PickupCity))
                    recipient.City = TruncateField(ConvertNonWestern(request.PickupCity), 35);
            }

            return recipient;
        }

        /// <summary>
        /// Performs an asynchronous get of the warehouse to ship the product from
        /// </summary>
        /// <param name="product">Catalog product</param>
        /// <param name="quantity">Required quantity</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        private async Task<int> GetFirstAvailableWarehouseIdAsync(Product product, int quantity)
        {
            // Records are sorted by warehouse ID, so among equal candidates the lowest ID wins.
            var records = (await _productService
                .GetAllProductWarehouseInventoryRecordsAsync(product.Id))
                .OrderBy(pwi => pwi.WarehouseId)
                .ToList();

            // Free stock is StockQuantity minus ReservedQuantity, and warehouse 1 is skipped in
            // the first two passes. For example, with quantity 3 and free stock W1=10, W2=2, W3=5,
            // W3 is chosen. With W3=1, W2 is chosen in pass two. The third pass takes the highest
            // stock among all records.
            var selectedRecord = records.FirstOrDefault(pwi => pwi.WarehouseId != 1 &&
                pwi.StockQuantity - pwi.ReservedQuantity >= quantity) ??
                records.FirstOrDefault(pwi => pwi.WarehouseId != 1 &&
                pwi.StockQuantity - pwi.ReservedQuantity >= 0) ??
                records.OrderByDescending(pwi => pwi.StockQuantity).FirstOrDefault();

            // Without any inventory records, the product's own warehouse is used.
            return selectedRecord != null ? selectedRecord.WarehouseId : product.WarehouseId;
        }
    }
}
