using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    #region Fields

    private readonly ISwissPostShippingFactory _factory;
    private readonly IOrderModelFactory _orderModelFactory;
    private readonly Nop.Services.Orders.IOrderService _orderService;
    private readonly IAddressService _addressService;
    private readonly Nop.Services.Directory.ICountryService _countryService;
    private readonly Nop.Services.Shipping.IShipmentService _shipmentService;
    private readonly ISwissPostClient _swissPostClient;
    private readonly INotificationService _notificationService;
    private readonly Nop.Services.Localization.ILocalizationService _localizationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IWorkContext _workContext;
    private readonly INopFileProvider _fileProvider;
    private readonly SwissPostShippingSettings _swissPostShippingSettings;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IPermissionService _permissionService;

    #endregion

    #region Ctor

    public SwissPostShippingAdminController
    (
        ISwissPostShippingFactory factory,
        IOrderModelFactory orderModelFactory,
        Nop.Services.Orders.IOrderService orderService,
        IAddressService addressService,
        Nop.Services.Directory.ICountryService countryService,
        Nop.Services.Shipping.IShipmentService shipmentService,
        ISwissPostClient swissPostClient,
        INotificationService notificationService,
        Nop.Services.Localization.ILocalizationService localizationService,
        IGenericAttributeService genericAttributeService,
        IWorkContext workContext,
        INopFileProvider fileProvider,
        SwissPostShippingSettings settings,
        ZENDATRALogger zendatraLogger,
        IPermissionService permissionService
        )
    {
        _factory = factory;
        _orderModelFactory = orderModelFactory;
        _orderService = orderService;
        _addressService = addressService;
        _countryService = countryService;
        _shipmentService = shipmentService;
        _swissPostClient = swissPostClient;
        _notificationService = notificationService;
        _localizationService = localizationService;
        _genericAttributeService = genericAttributeService;
        _workContext = workContext;
        _fileProvider = fileProvider;
        _swissPostShippingSettings = settings;
        _showDebugInfo = settings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
        _permissionService = permissionService;
    }

    #endregion

    #region Utilities

    private async Task ReportDebugInfoAsync(string message)
    {
        if (_showDebugInfo)
        {
            _notificationService.ErrorNotification(message);
            await _zendatraLogger.InformationAsync(message);
        }
    }
    private static string GetViewPath(string viewName) => $"~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/{viewName}.cshtml";

    private void ShowErrorMessage(string message, bool showMessage = true)
    {
        _notificationService.ErrorNotification(message, showMessage);
    }

    private void ShowSuccessMessage(string message, bool showMessage = true)
    {
        _notificationService.SuccessNotification(message, showMessage);
    }

    private void ShowWarningMessage(string message, bool showMessage = true)
    {
        _notificationService.WarningNotification(message, showMessage);
    }

    private async Task<bool> AccessDeniedAsync()
    {
        return
            !await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE);
    }

    private async Task<(bool hasError, int shipmentId)> GetShipmentIdAsync(int orderId, int shipmentId, bool useUnshippedItems = false)
    {
        if (orderId == 0)
        {
            return (true, shipmentId);
        }

        var shipments = await GetShipmentsByOrderIdAsync(orderId);
        if (shipments.Count == 0)
        {
            if (useUnshippedItems)
            {
                var shipment = await _swissPostClient.CreateShipmentsAsync(await _orderService.GetOrderByIdAsync(orderId));

                if (shipmentId == 0 && shipment is not null)
                {
                    shipmentId = shipment.Id;
                }
            }
        }

        return (false, shipmentId);
    }

    private async Task<(bool AddressIsValid, int shipmentId)> ValidateZipCodeAsync(int orderId, int shipmentId)
    {
        var (AddressIsValid, addressId) = await GetOrderShipmentAddressIdAsync(orderId, shipmentId);

        if (!AddressIsValid || addressId == 0)
        {
            return (true, 0);
        }

        var shipmentAddress = await _addressService.GetAddressByIdAsync(addressId);
        if (shipmentAddress is null)
        {
            return (true, 0);
        }

        var country = shipmentAddress.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(
            shipmentAddress.CountryId.Value) : null;

        if (country is not null && SwissPostShippingDefaults.IsDomesticCountry(country.TwoLetterIsoCode))
        {
            if (shipmentAddress.ZipPostalCode is null ||
                !System.Text.RegularExpressions.Regex.IsMatch(shipmentAddress.ZipPostalCode, "^[0-9]{4}$"))
            {
                return (true, 0);
            }
        }

        return (false, addressId);
    }

    private async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, int shipmentId = 0)
    {
        if (shipmentId != 0)
        {
            return new List<Shipment>();
        }
        
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(orderId)).ToList();
        if (shipments.Count > 0)
        {
            return shipments;
        }

        return new List<Shipment>();
    }

    private async Task<(bool AddressIsValid, int AddressId)> GetOrderShipmentAddressIdAsync(int orderId, int shipmentId)
    {
        var addressId = 0;
        string? addressIdString = null;
        var shipments = await GetShipmentsByOrderIdAsync(orderId, shipmentId);

        foreach (var shipment in shipments)
        {
            addressIdString =
                await _genericAttributeService.GetAttributeAsync<string>(shipment, global::e.
                    a("hwsGjh94Gc+Cs/oe7Yb5svanaw7J"));

            if (addressIdString is not null && int.TryParse(addressIdString, out var parsedAddressId))
            {
                addressId = parsedAddressId;
            }
        }

        return (shipments.Any() && addressIdString is not null, addressId);
    }

    private IActionResult RedirectToShippingLabel(int orderId, int shipmentId)
    {
        if (shipmentId != 0)
        {
            return RedirectToAction(global::e.a("aX5vU+e+yLmmmELv0E/8fQ=="), global::e.a("jEDyEVFMZf9z0USNgnta8Q=="), new
            {
                area = global::e.a("", 58659),
                Id = shipmentId
            });
        }

        return orderId != 0
            ? RedirectToAction(global::e.a("jEDyEVFMZf9z0USNgnta8Q=="), global::e.a("jEDyEVFMZf9z0USNgnta8Q=="), new { area = global::e.a("", 58659), Id = orderId })
            : RedirectToAction(global::e.a("iXB1mQUK/VJO5Ke1j0OTig=="), global::e.a("jEDyEVFMZf9z0USNgnta8Q=="), new { area = global::e.a("", 58659) });
    }

    private string GetContentType(string fileName)
    {
        var extension = _fileProvider.GetFileExtension(fileName).TrimStart('.').ToLowerInvariant();

        if (extension == global::e.a("", 62625))
        {
            return global::e.a("", 60418);
        }

        if (extension == global::e.a("", 59522))
        {
            return global::e.a("", 58277);
        }

        if (extension == global::e.a("", 63047))
        {
            return global::e.a("", 62885);
        }

        if (extension == global::e.a("", 60690))
        {
            return global::e.a("", 60843);
        }

        return global::e.a("", 59886);
    }

    private void ParsePackages(CommonLabelModel model)
    {
        var dict = Request.Form.ToDictionary(x => x.Key, x => x.Value.ToString());

        for (var i = 0; i < 100; i++)
        {
            var weight = 0m;
            var height = 0m;
            var length = 0m;
            var width = 0m;

            foreach (var key in dict.Keys)
            {
                if (key.Equals($"{(global::e.a("1jjQKSRDqa0WYiZhyQFX3w=="))}{i}", StringComparison.InvariantCultureIgnoreCase))
                {
                    weight = ParseDecimal(dict[key]);
                }
                
                if (key.Equals($"{(global::e.a("PrhyTST3oB6p09pweSRmTA=="))}{i}", StringComparison.InvariantCultureIgnoreCase))
                {
                    height = ParseDecimal(dict[key]);
                }

                if (key.Equals($"{(global::e.a("ptuUH8YtxsOXAgwkLsxIRw=="))}{i}", StringComparison.InvariantCultureIgnoreCase))
                {
                    length = ParseDecimal(dict[key]);
                }

                if (key.Equals($"{(global::e.a("3NExqHEO6MiJ3F60vr7I6A=="))}{i}", StringComparison.InvariantCultureIgnoreCase))
                {
                    width = ParseDecimal(dict[key]);
                }
            }

            if (weight == 0 && height == 0 && length == 0 && width == 0)
            {
                continue;
            }

            model.Packages.Add(new PackageModel
            {
                Weight = weight,
                Length = length,
                Width = width,
                Height = height
            });
        }
    }

    private static void ApplyCommonLabelSettings(GetCommonLabelRequest request, CommonLabelModel model)
    {
        request.ProductCode = SwissPostProducts.NormalizeLabelProduct(model.CarrierService) ;

        request.Reference = model.Reference;
        request.IsBulky = model.IsBulky;
        request.Signature = model.Signature;
        request.SaturdayDelivery = model.SaturdayDelivery;
        request.Assurance = model.Assurance;
        request.Fragile = model.Fragile;
        request.ManualProcessing = model.ManualProcessing;
        request.PersonalDelivery = model.PersonalDelivery;
        request.DeliveryInstruction = model.DeliveryInstruction;
        request.NotifyRecipient = model.NotifyRecipient;
        foreach (var package in model.Packages)
        {
            request.Items.Add(new NopShipmentPackage
            {
                Weight = package.Weight,
                Length = package.Length,
                Width = package.Width,
                Height = package.Height
            });
        }
    }

    private async Task<SwissPostSelectedPickupPoint?> LoadSelectedPickupPointAsync(
        Order? order,
        Address? recipientAddress,
        string? pointId)
    {
        if (order is null ||
            recipientAddress?.Address1 is null ||
            recipientAddress.ZipPostalCode is null ||
            recipientAddress.City is null ||
            string.IsNullOrWhiteSpace(pointId))
        {
            return null;
        }

        try
        {
            var country = await _countryService.GetCountryByAddressAsync(recipientAddress);
            var response = await _swissPostClient.GetPickupPointListAsync(country?.TwoLetterIsoCode, recipientAddress.ZipPostalCode, recipientAddress.City, recipientAddress.Address1);
            var point = response.FirstOrDefault(item => item.Id == pointId);
            if(point is null)
            {
                return null;
            }
            
            return new SwissPostSelectedPickupPoint
            {
                Id = pointId,
                PpNumber = point.PpNumber,
                Service = point.Service,
                Name = point.GetDisplayName(),
                Street = point.Street,
                Zip = point.Zip,
                City = point.City,
                CountryCode = country?.TwoLetterIsoCode
            };
        }
        catch (Exception ex)
        {
            await _zendatraLogger.ErrorAsync($"Failed to load selected pickup point {pointId}.", ex);
            return null;
        }
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> OrderShipping(int orderId)
    {
        if (await AccessDeniedAsync())
            return AccessDeniedView();

        if (orderId == 0)
        {
            return RedirectToAction(global::e.a("X/vIsdaCPKOAJJjcDez/WA=="), global::e.a("ybZ91isVntizWRlhYgZpYw=="),
                new
                {
                    area = global::e.a("KK7PaKzsZOos3K1EqT6pMg==")
                });
        }

        var model = await _factory.PrepareOrderShippingModelAsync(orderId);
        return View(GetViewPath(global::e.a("g+MMInisQGso21wRRJdZwA==")), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public virtual async Task<IActionResult> ShipmentsByOrder(OrderShipmentSearchModel searchModel)
    {
        if (await AccessDeniedAsync())
        {
            return await AccessDeniedJsonAsync();
        }

        var order = await _orderService.GetOrderByIdAsync(searchModel.OrderId) ??
                    throw new ArgumentException("No order found with the specified id");

        var model = await _orderModelFactory.PrepareOrderShipmentListModelAsync(searchModel, order);

        return Json(model);
    }

    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ShippingLabel(int orderId, int shipmentId, bool useUnshippedItems = false)
    {
        if (await AccessDeniedAsync())
        {
            return AccessDeniedView();
        }

        var (hasError, resolvedShipmentId) = await GetShipmentIdAsync(orderId, shipmentId, useUnshippedItems);
        if (hasError)
        {
            return RedirectToAction(global::e.a("m7PMMNNp8kYjq5APn5hC8g=="), new { orderId });
        }

        if (shipmentId == 0 && resolvedShipmentId > 0)
        {
            return RedirectToAction(global::e.a("DmDMhM2NUbNDrmGXmv3o7QAl6AGpso4y9RoS3bQN0cw="), new { orderId, shipmentId = resolvedShipmentId });
        }

        var model = await _factory.PrepareShippingLabelModelAsync(null, orderId, shipmentId);
        if (model is null)
        {
            ShowErrorMessage(string.Format(await GetLocaleResourceAsync(global::e.a("qEe3dfWVZDt/ViGf0rHY4x/pmxiB2M/BpW4B6DB9+KI=")), orderId, shipmentId));
            return RedirectToAction(global::e.a("PVBQ2ugqv90G/5oGjIVgRg=="), global::e.a("BnUfoROGbJ7nCdtR6UyHYA=="), new { area = global::e.a("EuyGvgpFfY9iWLP+hxUG1w==") });
        }

        if (model.Errors.Any())
        {
            foreach (var error in model.Errors)
            {
                ShowErrorMessage(error);
            }

            return RedirectToAction(global::e.a("PVBQ2ugqv90G/5oGjIVgRg=="), global::e.a("BnUfoROGbJ7nCdtR6UyHYA=="), new { area = global::e.a("EuyGvgpFfY9iWLP+hxUG1w==") });
        }

        return View(GetViewPath(global::e.a("6+NA6ezDIFnNGI7P3gR4sA==")), model);
    }

    [HttpPost, ActionName("ShippingLabel")]
    [FormValueRequired("btnUpdateRates")]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ShippingLabelUpdateRates(ShippingLabelModel model)
    {
        if (await AccessDeniedAsync())
        {
            return AccessDeniedView();
        }

        if (model.OrderId == 0 && model.ShipmentId == 0)
        {
            ShowErrorMessage(string.Format(await GetLocaleResourceAsync(global::e.a("OOJJyrcpZvur6UXguaXabm7JzIbtDJsGJ2b8hwHXADg=")), model.OrderId, model.ShipmentId));
            return RedirectToAction(global::e.a("l3evsyXCfgctj/QG+9VBZg=="), global::e.a("RKoI/0ZCpiHgOAhe2Jza6Q=="), new { area = string.Empty });
        }

        ParsePackages(model);
        model = await _factory.PrepareShippingLabelModelAsync(model, model.OrderId, model.ShipmentId);
        if (model is null)
        {
            return RedirectToAction(global::e.a("l3evsyXCfgctj/QG+9VBZg=="), global::e.a("RKoI/0ZCpiHgOAhe2Jza6Q=="), new { area = string.Empty });
        }

        return View(GetViewPath(global::e.a("L+ghdIveD6EIcwP3LMd/Jg==")), model);
    }

    [HttpPost, ActionName("ShippingLabel")]
    [FormValueRequired("recalculate")]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ShippingLabelRecalculate(ShippingLabelModel model)
    {
        if (await AccessDeniedAsync())
        {
            return AccessDeniedView();
        }

        if (model.OrderId == 0 && model.ShipmentId == 0)
        {
            ShowErrorMessage(string.Format(await GetLocaleResourceAsync(global::e.a("amNsun6hnQFOd57/IBYfWfR3OU0ml94QM4IFRREODr4=")), model.OrderId, model.ShipmentId));
            return RedirectToAction(global::e.a("0OWVikevWjQtGZh1ZdNCrw=="), global::e.a("IDbzkxER/a95DjqGTw5K5w=="), new { area = global::e.a("EuyGvgpFfY9iWLP+hxUG1w==") });
        }

        model.Packages.Clear();
        model = await _factory.PrepareShippingLabelModelAsync(model, model.OrderId, model.ShipmentId);
        if (model is null)
        {
            return RedirectToAction(global::e.a("0OWVikevWjQtGZh1ZdNCrw=="), global::e.a("IDbzkxER/a95DjqGTw5K5w=="), new { area = global::e.a("EuyGvgpFfY9iWLP+hxUG1w==") });
        }

        return View(GetViewPath(global::e.a("GCb0klg8MZQQt3xME/48sw==")), model);
    }
    #endregion
}
