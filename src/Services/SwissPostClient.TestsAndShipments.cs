/*
 * Provides credential tests for the admin, shipment management and label field helpers.
 * TestLabelAsync and TestPickupPointsAsync each send one request through
 * GetTrackingAccessTokenResultAsync using the unsaved probe settings, so credentials can be
 * checked before they are stored. CreateShipmentsAsync puts every remaining shippable quantity of
 * an order into one new shipment. DeleteShipmentAsync removes a shipment, reverses its booked
 * stock and recomputes the order's shipping status through GetShippingStatusAsync.
 * ConvertDimensionAsync, NormalizeOpeningTime and BuildLabelCustomerAsync shape dimensions,
 * opening times and sender addresses into label-ready values.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public partial class SwissPostClient : ISwissPostClient
{
    /// <summary>
    /// Exercises the Barcode WebService with the supplied settings, so the admin can verify the credentials
    /// before storing them. Uses the franking license of the unsaved settings (never the stored ones).
    /// </summary>
    /// <returns>Tracking number of the generated test label.</returns>
    public virtual async Task<string> TestLabelAsync(SwissPostShippingSettings probeSettings, Address originAddress, string storeName)
    {
        if (probeSettings is null)
            throw new ArgumentNullException(nameof(probeSettings));

        // Checked up front because the request body below copies and trims this value.
        if (string.IsNullOrWhiteSpace(probeSettings.FrankingLicense))
            throw new NopException("Enter the Swiss Post Portokasse (franking license) number before testing.");

        //the store/origin address as sender when available, otherwise the generic SBB Mail placeholder
        const string defaultSender = "SBB Mail";

        SwissPostLabelCustomer customer;
        SwissPostLabelRecipient recipient;
        // The origin address is used only when street, ZIP and city are all non-blank; otherwise
        // the else branch builds the sender from GetOwnerAddress and the store name.
        if (originAddress is not null && !string.IsNullOrWhiteSpace(originAddress.Address1) && !string.IsNullOrWhiteSpace(originAddress.ZipPostalCode) && !string.IsNullOrWhiteSpace(originAddress.City))
        {
            customer = await BuildLabelCustomerAsync(originAddress, storeName);
            // SplitStreet separates the house number from Address1, and the recipient street is
            // limited to 35 characters through TruncateField.
            var (street, houseNumber) = SwissPostShippingDefaults.SplitStreet(originAddress.Address1);
            // The test label is addressed back to the sender, reusing the name, ZIP and city
            // already prepared in the customer block.
            recipient = new SwissPostLabelRecipient
            {
                Name1 = customer.Name1,
                Street = TruncateField(street, 35),
                HouseNo = NormalizeOptionalField(houseNumber),
                Zip = customer.Zip,
                City = customer.City,
                Country = SwissPostShippingDefaults.IsDomesticCountry(customer.Country) ? customer.Country : defaultSender.ToUpperInvariant()
            };

            //a foreign origin address is replaced by the test recipient
            if (!SwissPostShippingDefaults.IsDomesticCountry(customer.Country))
                recipient = GetOwnerAddress;
        }
        else
        {
            recipient = GetOwnerAddress;
            // With no usable origin address, the store name, or the defaultSender constant when it
            // is blank, is paired with the GetOwnerAddress street, ZIP and city and the default
            // country code.
            customer = new SwissPostLabelCustomer
            {
                Name1 = string.IsNullOrWhiteSpace(storeName) ? defaultSender : TruncateField(storeName, 35),
                Street = GetOwnerAddress.Street,
                Zip = GetOwnerAddress.Zip,
                City = GetOwnerAddress.City,
                Country = SwissPostShippingDefaults.DefaultCountryCode
            };
        }

        // Only connection and label fields are copied from the probe settings. PrintPreview is
        // forced on, and showDebugInfo comes from the stored settings.
        var testSettings = new SwissPostShippingSettings
        {
            ClientId = probeSettings.ClientId,
            ClientSecret = probeSettings.ClientSecret,
            TokenUrl = probeSettings.TokenUrl,
            ApiBaseUrl = probeSettings.ApiBaseUrl,
            PickPostPointsPath = probeSettings.PickPostPointsPath,
            RequestTimeout = probeSettings.RequestTimeout,
            PickupPointsEnabled = probeSettings.PickupPointsEnabled,
            LabelLayout = probeSettings.LabelLayout,
            LabelFormat = probeSettings.LabelFormat,
            LabelResolution = probeSettings.LabelResolution,
            PrintPreview = true,
            showDebugInfo = _swissPostShippingSettings.showDebugInfo
        };

        // The body uses the working language, the trimmed franking license, the priority product
        // and a fixed weight value, plus a free text that marks it as a test.
        var body = new SwissPostGenerateLabelRequest
        {
            Language = SwissPostShippingDefaults.GetLabelLanguage(await GetShopLanguageCodeAsync()),
            FrankingLicense = probeSettings.FrankingLicense.Trim(),
            PpFranking = false,
            Customer = customer,
            LabelDefinition = GetLabelDefinition(testSettings),
            Item = new SwissPostLabelItem
            {
                ItemId = "1",
                Recipient = recipient,
                Attributes = new SwissPostLabelAttributes
                {
                    Przl = [SwissPostShippingDefaults.ProductPriority],
                    Weight = 1000,
                    FreeText = "plugin test label – no real mailing"
                }
            }
        };

        // GetTrackingAccessTokenResultAsync returns a tuple, and only its first element, the label
        // response, is used.
        var response = (await GetTrackingAccessTokenResultAsync(testSettings, async tokenResult => await new SwissPostBarcodeClient(CreateHttpClient(), testSettings, tokenResult).GenerateAddressLabelAsync(body))).Item1;
        // Trimmed so that a whitespace-only code counts as missing in the check below.
        var identCode = response?.Item?.IdentCode?.Trim();

        //require a real tracking number and at least one printable label part
        if (string.IsNullOrWhiteSpace(identCode) || response?.Item?.Label is null || !response.Item.Label.Any(label => !string.IsNullOrWhiteSpace(label)))
            throw new NopException("Swiss Post did not generate a test label for the supplied credentials.");

        return identCode;
    }

    /// <summary>
    /// Exercises the PickPost service point API with the supplied settings, so the admin can
    /// verify the credentials separately before storing them.
    /// </summary>
    /// <returns>Number of service points found.</returns>
    public virtual async Task<int> TestPickupPointsAsync(SwissPostShippingSettings probeSettings, string zip, string city)
    {
        // The search uses the default country code with the given ZIP and city and the
        // PickupServicePickPost service value.
        var body = BuildLocationPointsRequest(SwissPostShippingDefaults.DefaultCountryCode, zip, city, null, SwissPostShippingDefaults.PickupServicePickPost);

        var points = await GetTrackingAccessTokenResultAsync(probeSettings, async tokenResult => await new SwissPostPickPostClient(CreateHttpClient(), probeSettings, tokenResult).GetPointsAsync(body));

        // A null result counts as zero points found.
        return points?.Count ?? 0;
    }

    /// <summary>
    /// Creates a shipment with all shippable items of an order that can still be added to a shipment.
    /// </summary>
    public async Task<Shipment> CreateShipmentsAsync(Order order)
    {
        // Stays null unless at least one added item has a known weight.
        decimal? totalWeight = null;
        var shipment = new Shipment
        {
            OrderId = order.Id,
            TotalWeight = totalWeight,
            ShippedDateUtc = null,
            DeliveryDateUtc = null,
            AdminComment = "Swiss Post shipments are handed in at a post office or over the counter; the order stays in the preparing state until the plugin marks it delivered.",
            CreatedOnUtc = DateTime.UtcNow
        };

        // Inserted before the items so that shipment.Id is set for the ShipmentItem rows; it is
        // deleted again below if nothing gets added.
        await _shipmentService.InsertShipmentAsync(shipment);

        var newItemAdded = false;

        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id, isShipEnabled: true))
        {
            // Items with no quantity left to add are skipped; otherwise the whole remaining
            // quantity goes into this shipment.
            var maxQtyToAdd = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
            if (maxQtyToAdd <= 0)
                continue;

            //the warehouse the item is shipped from
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // With managed stock across multiple warehouses, GetFirstAvailableWarehouseIdAsync
            // chooses the warehouse for this quantity; otherwise the product's own WarehouseId is
            // used.
            var warehouseId = product.ManageInventoryMethod == ManageInventoryMethod.ManageStock && product.UseMultipleWarehouses
                ? await GetFirstAvailableWarehouseIdAsync(product, maxQtyToAdd)
                : product.WarehouseId;

            var qtyToAdd = maxQtyToAdd;
            // Example: an item weight of 0.5 with 3 units adds 1.5, while an item without a weight
            // adds nothing and leaves the total unchanged.
            var itemWeight = orderItem.ItemWeight.HasValue
                ? orderItem.ItemWeight.Value * qtyToAdd
                : null as decimal?;
            if (itemWeight.HasValue)
                totalWeight = (totalWeight ?? 0) + itemWeight.Value;

            await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
            {
                ShipmentId = shipment.Id,
                OrderItemId = orderItem.Id,
                Quantity = qtyToAdd,
                WarehouseId = warehouseId
            });

            newItemAdded = true;
        }

        // No item qualified, so the empty shipment is removed and the caller gets null.
        if (!newItemAdded)
        {
            await _shipmentService.DeleteShipmentAsync(shipment);
            return null;
        }

        // The summed weight is known only after the loop, which is why the shipment is updated a
        // second time here.
        shipment.TotalWeight = totalWeight;
        await _shipmentService.UpdateShipmentAsync(shipment);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = "Shipment has been added",
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

        return shipment;
    }

    /// <summary>
    /// Deletes a shipment, reverses the booked inventory of its items and updates the shipping status of the order.
    /// </summary>
    public async Task DeleteShipmentAsync(Shipment shipment)
    {
        if (shipment is null)
            throw new ArgumentNullException(nameof(shipment));

        // One localized stock message, filled with the order id, is shared by every reversed item.
        var stockMessage = string.Format(await _localizationService.GetResourceAsync("Admin.StockQuantityHistory.Messages.DeleteShipment"), shipment.OrderId);

        foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
        {
            var orderItem = await _orderService.GetOrderItemByIdAsync(shipmentItem.OrderItemId);
            // Items whose order item or product no longer exists are skipped, and their stock is
            // left unchanged.
            if (orderItem is null)
                continue;

            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            if (product is null)
                continue;

            await _productService.ReverseBookedInventoryAsync(product, shipmentItem, stockMessage);
        }

        // Deleted before the status is recomputed, so the removed shipment no longer counts toward
        // it.
        await _shipmentService.DeleteShipmentAsync(shipment);

        //recompute the shipping status of the order
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order is null)
            return;

        order.ShippingStatus = await GetShippingStatusAsync(order);
        // Losing a shipment reopens a completed order by moving its status back to Processing;
        // other order statuses are kept.
        if (order.OrderStatus is OrderStatus.Complete)
            order.OrderStatus = OrderStatus.Processing;

        await _orderService.UpdateOrderAsync(order);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = "Shipment has been deleted",
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Converts a dimension from the primary measure dimension, rounds it up to a whole number, minimum 1.
    /// </summary>
    private async Task<decimal> ConvertDimensionAsync(decimal dimension)
    {
        // Example: a converted 12.2 becomes 13, and 0 or 0.3 both end as 1 because of the minimum.
        dimension = await _measureService.ConvertFromPrimaryMeasureDimensionAsync(dimension, _measureDimension);
        dimension = Convert.ToInt32(Math.Ceiling(dimension));
        return Math.Max(dimension, decimal.One);
    }

    /// <summary>
    /// Keeps the first five characters (hh:mm) of a trimmed opening time; shorter values pass through unchanged.
    /// </summary>
    internal static string NormalizeOpeningTime(string time)
    {
        // A null time becomes an empty string; "08:30:00" gives "08:30", and "9:00" is returned as
        // is.
        time = (time ?? string.Empty).Trim();
        if (time.Length < 5)
            return time;

        return time.Substring(0, 5);
    }

    /// <summary>
    /// Builds the customer/sender block: Name1, Street and City max 35 characters, Zip max 10,
    /// Country as ISO alpha-2.
    /// </summary>
    protected async Task<SwissPostLabelCustomer> BuildLabelCustomerAsync(Address address, string fallbackName)
    {
        // If no country is found for the address, the Country field falls back to the
        // CountryCodeSwitzerland constant, upper-cased like any other code.
        var country = await _countryService.GetCountryByAddressAsync(address);

        // The name falls back from the company to fallbackName and then to the trimmed first and
        // last name.
        var name = address.Company;
        if (string.IsNullOrWhiteSpace(name))
            name = fallbackName;
        if (string.IsNullOrWhiteSpace(name))
            name = $"{address.FirstName} {address.LastName}".Trim();

        // Name, street and city pass through ConvertNonWestern before TruncateField, while the ZIP
        // is only trimmed and limited to 10.
        return new SwissPostLabelCustomer
        {
            Name1 = TruncateField(ConvertNonWestern(name), 35),
            Street = TruncateField(ConvertNonWestern(address.Address1), 35),
            Zip = TruncateField((address.ZipPostalCode ?? string.Empty).Trim(), 10),
            City = TruncateField(ConvertNonWestern(address.City), 35),
            Country = (country?.TwoLetterIsoCode ?? SwissPostShippingDefaults.CountryCodeSwitzerland).ToUpperInvariant(),
            DomicilePostOffice = null
        };
    }
}
