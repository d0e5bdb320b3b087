/*
 * Builds the admin view models for Swiss Post shipping and return labels of an order: the order
 * action menu, the order shipping page, the outgoing and return label forms, and download links
 * for generated files. The public Prepare methods load the shipment, order and store origin
 * address, and stop early with null or an error-only model when one is missing. They then fill a
 * new or posted model through shared private helpers. Those helpers run in a fixed order: package
 * items and packages first, then the from and to address lists, then pickup points and rates,
 * which read the address ids resolved in the step before. IsLabelAddressAllowedAsync separately
 * checks posted address ids against the store and order addresses.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Models;
using System.Net;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Factories;

/// <summary>
/// Gets every service and the plugin settings through the primary constructor and copies them into
/// read-only fields, so an instance keeps no other state between calls.
/// </summary>
public class SwissPostShippingFactory(IOrderModelFactory orderModelFactory,
    IAddressModelFactory addressModelFactory,
    ISwissPostClient swissPostClient,
    ISettingService settingService,
    ICustomerService customerService,
    ICountryService countryService,
    IStateProvinceService stateProvinceService,
    IAddressService addressService,
    IOrderService orderService,
    IProductService productService,
    IShipmentService shipmentService,
    IWarehouseService warehouseService,
    IGenericAttributeService genericAttributeService,
    ILocalizationService localizationService,
    INopFileProvider fileProvider,
    SwissPostShippingSettings settings,
    ZENDATRALogger zendatraLogger) : ISwissPostShippingFactory
{
    #region Fields

    private readonly IOrderModelFactory _orderModelFactory = orderModelFactory;
    private readonly IAddressModelFactory _addressModelFactory = addressModelFactory;
    private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
    private readonly ISwissPostClient _swissPostClient = swissPostClient;
    private readonly ISettingService _settingService = settingService;
    private readonly ICustomerService _customerService = customerService;
    private readonly ICountryService _countryService = countryService;
    private readonly IStateProvinceService _stateProvinceService = stateProvinceService;
    private readonly IAddressService _addressService = addressService;
    private readonly IOrderService _orderService = orderService;
    private readonly IProductService _productService = productService;
    private readonly IShipmentService _shipmentService = shipmentService;
    private readonly IWarehouseService _warehouseService = warehouseService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly SwissPostShippingSettings _settings = settings;

    /// <summary>
    /// Read once when the instance is built, so a later change to showDebugInfo only affects
    /// instances created after it.
    /// </summary>
    private readonly bool _showDebug = settings.showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger = zendatraLogger;

    #endregion

    #region Methods

    /// <summary>
    /// Writes through the ZENDATRALogger only when debug info is on and a logger was injected;
    /// otherwise it returns at once, so callers can log without their own checks.
    /// </summary>
    private async Task LogDebugMessage(string message)
    {
        if (!_showDebug)
            return;

        if (_zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);

    }

    /// <summary>
    /// Binds the shipment grid search to the order and sets the page size of both the shipment grid
    /// and its nested item grid; the model passed in is changed and returned.
    /// </summary>
    protected virtual OrderShipmentSearchModel PrepareOrderShipmentSearchModel(OrderShipmentSearchModel searchModel, Order order)
    {
        if (searchModel == null)
            throw new ArgumentNullException(nameof(searchModel));
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        searchModel.OrderId = order.Id;
        searchModel.ShipmentItemSearchModel.SetGridPageSize();
        searchModel.SetGridPageSize();

        return searchModel;
    }

    /// <summary>
    /// Asks the client for the product code behind the order's shipping method; a domestic code is
    /// used as is, and any other result falls back to the normalized default product from the
    /// settings.
    /// </summary>
    private async Task<string> GetOrderShippingProductAsync(Order order)
    {
        var productCode = await _swissPostClient.GetProductOfOptionAsync(order.ShippingMethod);
        return SwissPostProducts.IsDomestic(productCode) ? productCode : SwissPostProducts.NormalizeLabelProduct(_settings.DefaultProduct);
    }

    /// <summary>
    /// Reads the product code stored on the shipment as a generic attribute and normalizes it,
    /// using the settings' default product when the stored value is missing or blank.
    /// </summary>
    private async Task<string> GetShipmentLabelProduct(Shipment shipment)
    {
        var productCode = await _genericAttributeService.GetAttributeAsync<string>(shipment, SwissPostShippingDefaults.GenericAttributeShipmentProduct);
        return SwissPostProducts.NormalizeLabelProduct(string.IsNullOrWhiteSpace(productCode) ? _settings.DefaultProduct : productCode);
    }

    /// <summary>
    /// Fills the pickup point fields and drop-down. The list is shown when pickup points are
    /// enabled in the settings or the order already has a pickup point; only a first load takes the
    /// order's point, so a choice posted back by the form is kept.
    /// </summary>
    private async Task PreparePickupPointsAsync(CommonLabelModel model, Order order, Address recipientAddress, bool isNewModel)
    {
        var orderPickupPoint = await _swissPostClient.GetOrderPickupPointAsync(order);
        model.ShowPickupPoint = _settings.PickupPointsEnabled || orderPickupPoint is not null;
        if (!model.ShowPickupPoint)
            return;

        if (isNewModel && orderPickupPoint is not null)
        {
            model.PickupPointId = orderPickupPoint.Id;
            model.PickupPointName = orderPickupPoint.Name;
            model.PickupUserId = orderPickupPoint.UserId;
        }

        IList<SwissPostPickupPoint> pickupPoints = new List<SwissPostPickupPoint>();

        // A failed lookup is only logged as debug info and leaves the list empty, so the form
        // still renders with the configured entry and any current selection.
        try
        {
            var countryRecipient = await _countryService.GetCountryByAddressAsync(recipientAddress);

            pickupPoints = await _swissPostClient.GetPickupPointListAsync(
                countryRecipient?.TwoLetterIsoCode,
                recipientAddress?.ZipPostalCode,
                recipientAddress?.City,
                recipientAddress?.Address1);
        }
        catch (Exception ex)
        {
            await LogDebugMessage("ERROR >> GetPickupPointsList: " + ex.Message);
        }

        // The list is rebuilt from scratch on every call so a posted model does not collect
        // duplicate entries.
        model.AvailablePickupPoints.Clear();

        // The first entry has an empty value and stands for the configured pickup point; it is
        // selected when no point id is set.
        model.AvailablePickupPoints.Add(new SelectListItem()
        {
            Text = await _localizationService.GetResourceAsync(SwissPostShippingDefaults.LocalesPrefix + "field.ConfiguredPickupPoint"),
            Value = string.Empty,
            Selected = string.IsNullOrWhiteSpace(model.PickupPointId)
        });

        // Each point shows its display name and service type, and is selected when its id matches
        // the current id ignoring case.
        foreach (var point in pickupPoints)
            model.AvailablePickupPoints.Add(new SelectListItem()
            {
                Text = $"{point.GetDisplayName()} ({(point.Service == SwissPostShippingDefaults.PickupServiceMyPost24 ? "MyPost24" : "Postomat")})",
                Value = point.Id,
                Selected = point.Id.Equals(model.PickupPointId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            });

        // An id the lookup did not return is inserted right after the empty first entry so the
        // selection is not lost; for example id P1 with no name is shown as P1. When the id was
        // found but no name is set, the name is taken from the matching point.
        if (!string.IsNullOrWhiteSpace(model.PickupPointId))
        {
            if (!model.AvailablePickupPoints.Any(point => point.Value.Equals(model.PickupPointId, StringComparison.InvariantCultureIgnoreCase)))
                model.AvailablePickupPoints.Insert(1, new SelectListItem()
                {
                    Text = string.IsNullOrWhiteSpace(model.PickupPointName) ? model.PickupPointId : model.PickupPointName,
                    Value = model.PickupPointId,
                    Selected = true
                });
            else if (string.IsNullOrWhiteSpace(model.PickupPointName))
                model.PickupPointName = pickupPoints.FirstOrDefault(point => point.Id.Equals(model.PickupPointId, StringComparison.InvariantCultureIgnoreCase))?.GetDisplayName();
        }
    }

    /// <summary>
    /// Prepares the measure values first, then packs the items with the model's packing type; only
    /// each package's height, weight, width and length are copied to the form.
    /// </summary>
    private async Task PrepareCommonPackagesAsync(CommonLabelModel model, IList<GetShippingOptionRequest.PackageItem> packageItems, Customer customer, string checkoutAttributesXml)
    {
        await _swissPostClient.PrepareMeasureValuesAsync();

        var nopPackages = await _swissPostClient.PrepareNopPackagesAsync((PackingType)model.PackingType, packageItems, customer, checkoutAttributesXml);
        model.Packages = nopPackages.Select(nopPackage => new PackageModel()
        {
            Height = nopPackage.Height,
            Weight = nopPackage.Weight,
            Width = nopPackage.Width,
            Length = nopPackage.Length
        }).ToList();
        // An empty result still yields one blank package, so the form and the later rate request
        // always have at least one package row.
        if (!model.Packages.Any())
            model.Packages.Add(new PackageModel());
    }

    /// <summary>
    /// Builds the from and to address drop-downs and resolves the chosen ids. The first entry of
    /// each list is the given from or to address; warehouse addresses are added to the from list
    /// for outgoing labels and to the to list for return labels.
    /// </summary>
    private async Task PrepareCommonModelsAsync(CommonLabelModel model, Address addressFrom, Address addressTo, int selectedWarehouseId, bool returnLabel)
    {
        model.ExistingAddressesFrom.Clear();
        model.ExistingAddressesTo.Clear();

        model.ExistingAddressesFrom.Add(new SelectListItem
        {
            Text = await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Label.Address.Select"),
            Value = addressFrom.Id.ToString()
        });
        model.ExistingAddressesTo.Add(new SelectListItem
        {
            Text = await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Label.Address.Custom"),
            Value = addressTo.Id.ToString()
        });

        if (!returnLabel)
            await PrepareAvailableWarehousesAsync(model.ExistingAddressesFrom, selectedWarehouseId);
        else
            await PrepareAvailableWarehousesAsync(model.ExistingAddressesTo, selectedWarehouseId);

        // An id that is not among the options is reset to 0, so a posted id for some other address
        // falls back to the defaults below.
        if (model.AddressFromId > 0 && !model.ExistingAddressesFrom.Any(s => s.Value.Equals(model.AddressFromId.ToString())))
            model.AddressFromId = 0;
        if (model.AddressToId > 0 && !model.ExistingAddressesTo.Any(s => s.Value.Equals(model.AddressToId.ToString())))
            model.AddressToId = 0;

        // With no valid id the selected option is used, which is the warehouse picked from the
        // shipment items, else the first option. Example: warehouse 3 with address 57 selected
        // gives AddressFromId 57; with no selected warehouse the given from address id is used.
        // Each list got a first entry above, so First always finds one.
        if (model.AddressFromId == 0
            && int.TryParse((model.ExistingAddressesFrom.FirstOrDefault(s => s.Selected) ?? model.ExistingAddressesFrom.First()).Value, out var addressFromId))
            model.AddressFromId = addressFromId;
        if (model.AddressToId == 0
            && int.TryParse((model.ExistingAddressesTo.FirstOrDefault(s => s.Selected) ?? model.ExistingAddressesTo.First()).Value, out var addressToId))
            model.AddressToId = addressToId;

        // The addresses are reloaded from the resolved ids, so the address models, the map link
        // and the country check reflect the user's selection rather than the addresses passed in.
        addressFrom = await _addressService.GetAddressByIdAsync(model.AddressFromId);
        addressTo = await _addressService.GetAddressByIdAsync(model.AddressToId);

        model.AddressFrom = await PrepareAddressModelAsync(model.AddressFrom, addressFrom);
        model.AddressTo = await PrepareAddressModelAsync(model.AddressTo, addressTo);
        // The map query is the destination street, postal code, city and country name, URL-encoded
        // as one string.
        model.ShippingAddressGoogleMapsUrl = $"https://maps.google.com/maps?f=q&hl=en&ie=UTF8&oe=UTF&q={WebUtility.UrlEncode($"{addressTo.Address1}, {addressTo.ZipPostalCode}, {addressTo.City}, {model.AddressTo.CountryName ?? string.Empty}")}";
        
        var countryTo = await _countryService.GetCountryByAddressAsync(addressTo);
        // The label is marked international when the plugin's domestic rule does not accept the
        // destination country code.
        model.IsInternational = !SwissPostShippingDefaults.IsDomesticCountry(countryTo?.TwoLetterIsoCode);
    }

    /// <summary>
    /// Creates an address model when none is given, maps the address onto it, adds the country and
    /// state names, then lets the admin address factory complete it.
    /// </summary>
    private async Task<AddressModel> PrepareAddressModelAsync(AddressModel model, Address address)
    {
        if (model == null)
            model = new AddressModel();

        var country = await _countryService.GetCountryByAddressAsync(address);
        model = address.ToModel(model);
        model.CountryName = country?.Name;
        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        model.StateProvinceName = state?.Name;

        await _addressModelFactory.PrepareAddressModelAsync(model, address);

        return model;
    }

    /// <summary>
    /// Adds one option per warehouse whose address can be loaded, with the address id as value, so
    /// warehouses without an address are left out. The option whose warehouse id equals
    /// selectedWarehouseId is marked selected.
    /// </summary>
    private async Task PrepareAvailableWarehousesAsync(IList<SelectListItem> model, int selectedWarehouseId)
    {
        var warehouses = await _warehouseService.GetAllWarehousesAsync();
        foreach (var warehouse in warehouses)
        {
            var address = await _addressService.GetAddressByIdAsync(warehouse.AddressId);
            if (address != null)
                model.Add(new SelectListItem
                {
                    Text = warehouse.Name,
                    Value = address.Id.ToString(),
                    Selected = selectedWarehouseId == warehouse.Id
                });
        }
    }

    /// <summary>
    /// Rebuilds the packing type list from every enum value with localized names, selecting the
    /// model's value.
    /// </summary>
    private async Task PreparePackingTypesAsync(CommonLabelModel model)
    {
        model.AvaliablePackingTypes.Clear();
        foreach (PackingType enumValue in Enum.GetValues(typeof(PackingType)))
        {
            var name = await _localizationService.GetLocalizedEnumAsync(enumValue);
            model.AvaliablePackingTypes.Add(new SelectListItem(name, ((int)enumValue).ToString(), (int)enumValue == model.PackingType));
        }

        // Delivery instructions come from the defaults' key and text pairs; a null instruction on
        // the model is compared as empty, ignoring case.
        model.AvailableDeliveryInstructions = SwissPostShippingDefaults
            .DeliveryInstructions
            .Select(item => new SelectListItem(item.Value, item.Key, item.Key.Equals(model.DeliveryInstruction ?? string.Empty, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Requests rates for the form's packages between the chosen from and to addresses, appending
    /// each rate to the model and each response error to its warnings. It reads AddressFromId and
    /// AddressToId, so it must run after PrepareCommonModelsAsync.
    /// </summary>
    private async Task PrepareCommonShippingRatesAsync(CommonLabelModel labelModel)
    {
        var order = await _orderService.GetOrderByIdAsync(labelModel.OrderId);
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // Packages are taken from the form, so edited dimensions and weights are what get rated.
        var nopPackages = labelModel.Packages.Select(package => new NopShipmentPackage()
        {
            Height = package.Height,
            Weight = package.Weight,
            Width = package.Width,
            Length = package.Length
        }).ToList();

        // ShowAllRates is set so the client returns every rate, and the customer is the order's
        // customer.
        var getShippingRateRequest = new GetShippingRateRequest
        {
            StoreId = order.StoreId,
            ShowAllRates = true,
            Items = nopPackages,
            Customer = await _customerService.GetCustomerByIdAsync(order.CustomerId)
        };

        var addressFrom = await _addressService.GetAddressByIdAsync(labelModel.AddressFromId);
        var addressTo = await _addressService.GetAddressByIdAsync(labelModel.AddressToId);

        // The origin fields stay null when the from address cannot be loaded.
        getShippingRateRequest.ShippingAddress = addressTo;
        getShippingRateRequest.CountryFrom = await _countryService.GetCountryByAddressAsync(addressFrom);
        getShippingRateRequest.StateProvinceFrom = await _stateProvinceService.GetStateProvinceByAddressAsync(addressFrom);
        getShippingRateRequest.ZipPostalCodeFrom = addressFrom?.ZipPostalCode;
        getShippingRateRequest.CountyFrom = addressFrom?.County;
        getShippingRateRequest.CityFrom = addressFrom?.City;
        getShippingRateRequest.AddressFrom = addressFrom?.Address1;

        var getShippingRateResponse = await _swissPostClient.GetShippingRatesAsync(getShippingRateRequest);

        // Rates are appended, not replaced, so the model's rate list is expected to start empty.
        foreach (var shippingRate in getShippingRateResponse.ShippingRates)
            labelModel.ShippingRates.Add(new ShippingRateModel()
            {
                Name = shippingRate.Name,
                Description = shippingRate.Description,
                Rate = shippingRate.Rate,
                TransitDays = shippingRate.TransitDays,
                ProductCode = shippingRate.ProductCode,
                HasRate = shippingRate.HasRate,
                IsBulky = shippingRate.IsBulky
            });

        foreach (var error in getShippingRateResponse.Errors)
            labelModel.Warnings.Add(error);
    }

    /// <summary>
    /// Converts shipment lines into package items. Lines with no quantity, or whose order item or
    /// product cannot be loaded, are skipped. Each kept line becomes a shopping cart item with the
    /// product, the shipment quantity, the item's attributes and its unit price excluding tax.
    /// </summary>
    private async Task<(List<GetShippingOptionRequest.PackageItem> packageItems, int warehouseId)> PreparePackageItems(Order order, ShipmentModel shipmentModel)
    {
        var packageItems = new List<GetShippingOptionRequest.PackageItem>();
        var warehouseId = 0;

        foreach (var item in shipmentModel.Items)
        {
            if (item.QuantityInThisShipment <= 0)
                continue;

            var orderItem = await _orderService.GetOrderItemByIdAsync(item.OrderItemId);
            if (orderItem == null)
                continue;

            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            if (product == null)
                continue;

            packageItems.Add(new GetShippingOptionRequest.PackageItem(new ShoppingCartItem()
            {
                ProductId = orderItem.ProductId,
                Quantity = item.QuantityInThisShipment,
                AttributesXml = orderItem.AttributesXml,
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                CustomerEnteredPrice = orderItem.UnitPriceExclTax,
                ShoppingCartType = ShoppingCartType.ShoppingCart
            }, product, item.QuantityInThisShipment));

            // The warehouse is taken from the first kept line only: its product's warehouse, else
            // its first available warehouse, else 0. Example: a first line whose product has
            // warehouse 0 but offers warehouse 2 gives 2, whatever the later lines hold.
            if (warehouseId == 0)
                warehouseId = product.WarehouseId > 0
                    ? product.WarehouseId
                    : item.AvailableWarehouses.FirstOrDefault()?.WarehouseId ?? 0;
        }

        return (packageItems, warehouseId);
    }

    /// <summary>
    /// True when any package is bulky by its length, width and height under the plugin's rule.
    /// </summary>
    private static bool IsBulky(IList<PackageModel> packages)
    {
        return packages.Any(package => SwissPostShippingDefaults.IsBulky(package.Length, package.Width, package.Height));
    }

    /// <summary>
    /// Decides whether a new label may be created. Only Processing or Pending orders qualify, and
    /// only when items remain to be shipped or, failing that, a shipment has neither tracking
    /// number nor delivery date. The order must then be paid, or have pending payment by one of the
    /// three payment methods named in the defaults.
    /// </summary>
    private async Task<bool> HasPackagingItemsAsync(Order order)
    {
        if (order != null && (order.OrderStatus == OrderStatus.Processing || order.OrderStatus == OrderStatus.Pending))
        {
            var hasPackagingItems = false;

            var hasShipmentItems = await _orderService.HasItemsToAddToShipmentAsync(order);
            if (!hasShipmentItems)
            {
                foreach (var shipment in await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
                    if (string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !shipment.DeliveryDateUtc.HasValue)
                        hasPackagingItems = true;
            }

            if (hasShipmentItems || hasPackagingItems)
                return order.PaymentStatus == PaymentStatus.Paid || (order.PaymentStatus == PaymentStatus.Pending && !string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
                    && (order.PaymentMethodSystemName == SwissPostShippingDefaults.CashOnDeliveryPaymentName || order.PaymentMethodSystemName == SwissPostShippingDefaults.COCPaymentName || order.PaymentMethodSystemName == SwissPostShippingDefaults.DirectDebit));
        }

        return false;
    }

    /// <summary>
    /// Sets which menu actions are offered, for one shipment or for the whole order; with only a
    /// shipment the order is loaded from it. Null means no menu: nothing given, no order, no order
    /// items, no origin country or no destination address.
    /// </summary>
    public async Task<SwissPostMenuModel> PrepareMenuModelAsync(Order order, Shipment shipment)
    {
        if (order is null && shipment is null)
            return null;

        order ??= await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order is null)
            return null;

        if ((await _orderService.GetOrderItemsAsync(order.Id)).Any() is false)
            return null;

        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(order.StoreId);
        var originAddress = await _addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId);
        var countryFrom = await _countryService.GetCountryByIdAsync(originAddress?.CountryId ?? 0);
        // Store pickup orders without a shipping address use the billing address as the
        // destination.
        var destinationAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? (order.PickupInStore ? order.BillingAddressId : 0));

        if (countryFrom == null || destinationAddress == null)
            return null;

        // Return label actions are offered only when a GasFrankingLicense is configured.
        var gasEnabled = !string.IsNullOrWhiteSpace(_settings.GasFrankingLicense);
        var returnfilenames = new List<string>();

        var model = new SwissPostMenuModel
        {
            OrderId = order.Id,
        };

        // For one shipment a tracking number means a label was printed. Discarding is allowed
        // until delivery, creating only while the order is not delivered and the shipment is
        // neither printed nor delivered, and a return label only after delivery.
        if (shipment != null)
        {
            model.ShipmentId = shipment.Id;
            var isPrinted = !string.IsNullOrWhiteSpace(shipment.TrackingNumber);
            model.AllowDiscardLabel = isPrinted && !shipment.DeliveryDateUtc.HasValue;
            model.AllowReprintShippingLabel = isPrinted;
            if (order.ShippingStatus != ShippingStatus.Delivered
                && (!shipment.DeliveryDateUtc.HasValue && !isPrinted))
            {
                model.AllowCreatingLabel = true;
            }

            if (shipment.DeliveryDateUtc.HasValue)
            {
                model.AllowReturnLabel = gasEnabled;
                var value = await _genericAttributeService.GetAttributeAsync<string>(shipment, SwissPostShippingDefaults.GenericAttributeReturnLabel);
                if (!string.IsNullOrWhiteSpace(value))
                    returnfilenames.AddRange(_swissPostClient.GetReturnLabelFilePath(value));
            }
        }
        else
        {
            // For the whole order each flag is true when any shipment qualifies, while creating a
            // label depends on HasPackagingItemsAsync.
            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);

            model.AllowDiscardLabel = shipments.Any(s => !string.IsNullOrWhiteSpace(s.TrackingNumber) && !s.DeliveryDateUtc.HasValue);
            model.AllowReprintShippingLabel = shipments.Any(s => !string.IsNullOrWhiteSpace(s.TrackingNumber));
            model.AllowCreatingLabel = await HasPackagingItemsAsync(order);
            model.AllowReturnLabel = gasEnabled && shipments.Any(s => s.DeliveryDateUtc.HasValue);

            foreach (var shipmentItem in shipments)
            {
                var value = await _genericAttributeService.GetAttributeAsync<string>(shipmentItem, SwissPostShippingDefaults.GenericAttributeReturnLabel);
                if (!string.IsNullOrWhiteSpace(value))
                    returnfilenames.AddRange(_swissPostClient.GetReturnLabelFilePath(value));
            }
        }

        // Reprinting return labels is offered when any stored return label value maps to at least
        // one file path.
        if (returnfilenames.Any())
        {
            model.AllowReprintReturnLabel = true;
        }

        return model;
    }

    /// <summary>
    /// Builds the order shipping page: the shipment grid search bound to the order, and the item
    /// list of a shipment model prepared for the order without an existing shipment.
    /// </summary>
    public async Task<OrderShippingModel> PrepareOrderShippingModelAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);

        var model = new OrderShippingModel()
        {
            OrderId = orderId,
            AllowReturnLabels = !string.IsNullOrWhiteSpace(_settings.GasFrankingLicense)
        };

        PrepareOrderShipmentSearchModel(model.OrderShipmentSearchModel, order);

        var orderShipmentModel = await _orderModelFactory.PrepareShipmentModelAsync(new ShipmentModel(), null, order, false);
        model.UnshippedItems = orderShipmentModel.Items;

        return model;
    }


    /// <summary>
    /// Builds or refreshes the outgoing label form. A null model means a first load, filled from
    /// the settings' defaults; a posted model keeps its values and only its lists and derived
    /// fields are rebuilt. Null is returned when neither id is given, the shipment or order is
    /// missing or the order has no items; a missing address returns a model carrying only an error.
    /// </summary>
    public async Task<ShippingLabelModel> PrepareShippingLabelModelAsync(ShippingLabelModel model, int orderId, int shipmentId)
    {
        if (orderId == 0 && shipmentId == 0)
            return null;

        string logmessage = $"PrepareModel called with orderId '{orderId}' and shipmentId '{shipmentId}";
        await LogDebugMessage(logmessage);

        Shipment shipment = null;
        Order order = null;

        // A shipment id takes priority, and its order is loaded from the shipment, so orderId is
        // ignored then.
        if (shipmentId > 0)
        {
            shipment = await _shipmentService.GetShipmentByIdAsync(shipmentId);
            if (shipment == null)
                return null;

            order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        }
        else
        {
            order = await _orderService.GetOrderByIdAsync(orderId);
        }

        if (order == null)
            return null;

        if ((await _orderService.GetOrderItemsAsync(order.Id)).Any() is false)
            return null;

        // The origin address comes from the shipping settings of the order's store and must have a
        // country.
        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(order.StoreId);
        var originAddress = await _addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId);
        if (originAddress == null)
            return new ShippingLabelModel { Errors = new List<string> { "Shipping origin address is not defined" } };

        if ((await _countryService.GetCountryByIdAsync(originAddress.CountryId ?? 0)) == null)
            return new ShippingLabelModel { Errors = new List<string> { "Shipping origin address does not have a country selected" } };

        // Store pickup orders without a shipping address use the billing address.
        var shippingAddressId = order.ShippingAddressId ?? 0;
        if (shippingAddressId == 0 && order.PickupInStore)
            shippingAddressId = order.BillingAddressId;

        var shippingAddress = await _addressService.GetAddressByIdAsync(shippingAddressId);
        if (shippingAddress == null)
            return new ShippingLabelModel { Errors = new List<string> { "Shipping address is not defined" } };

        var shipmentModel = await _orderModelFactory.PrepareShipmentModelAsync(new ShipmentModel(), shipment, order);
        //if not have a saved shipment then set quantities to inital create states
        if (shipmentId == 0)
        {
            foreach (var item in shipmentModel.Items)
            {
                // Without a saved shipment each line starts at the full quantity still to add, so
                // PreparePackageItems packs everything left to ship.
                item.QuantityInThisShipment = item.QuantityToAdd;
            }
        }

        // Captured before the model is created, because the bulky flag and the order's pickup
        // point are only applied on a first load.
        var isNewModel = model is null;
        model ??= new ShippingLabelModel
        {
            OrderId = order.Id,
            ShipmentId = shipment?.Id ?? 0,

            PackingType = (int)_settings.PackingType,
            Reference = order.CustomOrderNumber,

            CarrierService = await GetOrderShippingProductAsync(order),
            Signature = _settings.DefaultSignature,
            SaturdayDelivery = _settings.DefaultSaturdayDelivery,
            Assurance = _settings.DefaultAssurance,
            Fragile = _settings.DefaultFragile,
            ManualProcessing = _settings.DefaultManualProcessing,
            PersonalDelivery = _settings.DefaultPersonalDelivery,
            DeliveryInstruction = _settings.DefaultDeliveryInstruction ?? string.Empty,
            NotifyRecipient = _settings.NotifyRecipientByEmail,
        };
        // Reset on every call, also for posted models, since this form only makes outgoing labels.
        model.IsReturnLabel = false;
        model.IsPrintPreview = _settings.PrintPreview;

        var selectedWarehouseId = 0;
        // Packages are built only when the model has none, so posted packages are kept; in that
        // case selectedWarehouseId stays 0 and no warehouse is preselected from the items.
        if (!model.Packages.Any())
        {
            var (packageItems, warehouseId) = await PreparePackageItems(order, shipmentModel);
            selectedWarehouseId = warehouseId;
            await PrepareCommonPackagesAsync(model, packageItems, null, order.CheckoutAttributesXml);
            if (isNewModel)
                model.IsBulky = IsBulky(model.Packages);
        }

        // Order matters here: the address step resolves AddressToId, which the pickup point lookup
        // and the rate request then read. The recipient falls back to the order's shipping address
        // when the chosen id has no address.
        await PrepareCommonModelsAsync(model, originAddress, shippingAddress, selectedWarehouseId, false);
        var recipientAddress = await _addressService.GetAddressByIdAsync(model.AddressToId) ?? shippingAddress;
        await PreparePickupPointsAsync(model, order, recipientAddress, isNewModel);
        await PrepareCommonShippingRatesAsync(model);

        // Unit names and the primary currency code are taken from the client for the order's
        // store.
        var (measureWeight, measureDimension, primaryStoreCurrency) = await _swissPostClient.GetMeasureValuesAsync(order.StoreId);
        model.BaseWeightIn = measureWeight.Name;
        model.BaseDimensionIn = measureDimension.Name;
        model.PrimaryStoreCurrencyCode = primaryStoreCurrency.CurrencyCode;

        await PreparePackingTypesAsync(model);

        // The current product is normalized before matching, so a stored code in another form
        // still selects its entry; the carrier list is cleared first so refreshes do not duplicate
        // it.
        var currentLabelProduct = SwissPostProducts.NormalizeLabelProduct(model.CarrierService);
        model.AvailableCarrierServices.Clear();
        foreach (var carrierProduct in SwissPostProducts.CarrierServices)
            model.AvailableCarrierServices.Add(new SelectListItem()
            {
                Text = $"{carrierProduct.Value} ({carrierProduct.Key})",
                Value = carrierProduct.Key,
                Selected = carrierProduct.Key.Equals(currentLabelProduct, StringComparison.InvariantCultureIgnoreCase)
            });
        model.Items = shipmentModel.Items;

        return model;
    }

    /// <summary>
    /// Builds or refreshes the return label form for a shipment. It follows the outgoing form, but
    /// the sender is the order's shipping address and the receiver the store origin, the product
    /// comes from the one stored on the shipment, and no pickup points or rates are prepared.
    /// </summary>
    public async Task<ReturnLabelModel> PrepareReturnLabelModelAsync(ReturnLabelModel model, int shipmentId)
    {
        if (shipmentId == 0)
            return null;

        var shipment = await _shipmentService.GetShipmentByIdAsync(shipmentId);
        if (shipment == null)
            return null;

        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order == null)
            return null;

        if ((await _orderService.GetOrderItemsAsync(order.Id)).Any() is false)
            return null;

        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(order.StoreId);
        var originAddress = await _addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId);
        if (originAddress == null)
            return new ReturnLabelModel { Errors = new List<string> { "Shipping return address is not defined" } };

        if ((await _countryService.GetCountryByIdAsync(originAddress.CountryId ?? 0)) == null)
            return new ReturnLabelModel { Errors = new List<string> { "Shipping return address does not have a country selected" } };

        // Same destination rule as the outgoing label: store pickup without a shipping address
        // uses the billing address.
        var shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? (order.PickupInStore ? order.BillingAddressId : 0));
        if (shippingAddress == null)
            return new ReturnLabelModel { Errors = new List<string> { "Shipping return to address is not defined" } };

        var shipmentModel = await _orderModelFactory.PrepareShipmentModelAsync(new ShipmentModel(), shipment, order);

        var isNewModel = model is null;
        model ??= new ReturnLabelModel
        {
            OrderId = order.Id,
            ShipmentId = shipment.Id,

            PackingType = (int)_settings.PackingType,
            Reference = $"Retoure: {order.CustomOrderNumber}",

            CarrierService = await GetShipmentLabelProduct(shipment),
            SendLabelByEmail = _settings.SendReturnLabelByEmail,
        };
        model.IsReturnLabel = true;
        // Set again so a posted model stays bound to the shipment's order.
        model.OrderId = order.Id;
        model.IsPrintPreview = _settings.PrintPreview;

        var selectedWarehouseId = 0;
        if (!model.Packages.Any())
        {
            var (packageItems, warehouseId) = await PreparePackageItems(order, shipmentModel);
            selectedWarehouseId = warehouseId;
            await PrepareCommonPackagesAsync(model, packageItems, null, order.CheckoutAttributesXml);
            if(isNewModel)
                model.IsBulky = IsBulky(model.Packages);
        }

        // The addresses are passed swapped and returnLabel is true, so warehouse addresses go into
        // the to list.
        await PrepareCommonModelsAsync(model, shippingAddress, originAddress, selectedWarehouseId, true);
        var addressTo = await _addressService.GetAddressByIdAsync(model.AddressToId);
        // Derived from the resolved to address, which for a return is a store side address.
        model.IsInternational = !SwissPostShippingDefaults.IsDomesticCountry((await _countryService.GetCountryByAddressAsync(addressTo))?.TwoLetterIsoCode);

        var (measureWeight, measureDimension, primaryStoreCurrency) = await _swissPostClient.GetMeasureValuesAsync(order.StoreId);
        model.BaseWeightIn = measureWeight.Name;
        model.BaseDimensionIn = measureDimension.Name;
        model.PrimaryStoreCurrencyCode = primaryStoreCurrency.CurrencyCode;

        await PreparePackingTypesAsync(model);

        model.AvailableCarrierServices.Clear();
        foreach (var returnProduct in SwissPostProducts.ReturnServices)
            model.AvailableCarrierServices.Add(new SelectListItem()
            {
                Text = $"{returnProduct.Value} ({returnProduct.Key})",
                Value = returnProduct.Key,
                Selected = returnProduct.Key.Equals(model.CarrierService ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            });
        // When the current product is not a return product, the first return product is selected
        // so the list always has a choice.
        if (!model.AvailableCarrierServices.Any(item => item.Selected))
            model.AvailableCarrierServices.First().Selected = true;
        model.Items = shipmentModel.Items;

        return model;
    }

    /// <summary>
    /// Checks posted address ids. Store addresses are the shipping origin and every warehouse
    /// address; the order address is its shipping address or, for store pickup without one, its
    /// billing address. Outgoing labels must go from a store address to the order address, returns
    /// the other way. Any id of 0 or less is refused.
    /// </summary>
    public async Task<bool> IsLabelAddressAllowedAsync(Order order, int addressFromId, int addressToId, bool returnLabel)
    {
        if (order is null || addressFromId <= 0 || addressToId <= 0)
            return false;

        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(order.StoreId);
        var storeAddressIds = new List<int>()
        {
            shippingSettings.ShippingOriginAddressId
        };
        storeAddressIds.AddRange((await _warehouseService.GetAllWarehousesAsync()).Select(warehouse => warehouse.AddressId));
        var orderAddressId = order.ShippingAddressId ?? 0;
        if (orderAddressId == 0 && order.PickupInStore)
            orderAddressId = order.BillingAddressId;

        // Example: for a return, from 12 equal to the order address and to the origin id is
        // allowed; from the origin id is not.
        if (returnLabel)
            return addressFromId == orderAddressId && storeAddressIds.Contains(addressToId);
        else
            return storeAddressIds.Contains(addressFromId) && addressToId == orderAddressId;
    }

    /// <summary>
    /// Turns generated file paths into admin download links, keeping only each file name,
    /// URL-encoded, with the return flag in the query. Nothing is awaited, so it returns an already
    /// completed task.
    /// </summary>
    public Task<InvoiceModel> PrepareInvoiceModelAsync(IList<string> files, bool isReturn)
    {
        var model = new InvoiceModel()
        {
            IsReturnLabel = isReturn
        };

        foreach (var file in files)
        {
            var fileName = _fileProvider.GetFileName(file);
            model.Files.Add($"/Admin/SwissPostShippingAdmin/Download?isReturn={isReturn}&file={WebUtility.UrlEncode(fileName)}");
        }

        return Task.FromResult(model);
    }

    #endregion
}
