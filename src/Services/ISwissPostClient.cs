/*
 * Declares the carrier client that the shipping add-on calls for every carrier task. It covers the
 * store's measure and currency settings, packing cart items into packages, quoting shipping
 * options and rates, and naming options. It also covers pickup points, registering pickup users,
 * shipment labels and their files, checking settings and reading tracking events. Pickup points
 * can be read and saved for any nopCommerce entity or for an order. The settings checks take
 * settings passed in by the caller.
 */
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Catalog;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public interface ISwissPostClient
{
    Task PrepareMeasureValuesAsync();
    /// <summary>
    /// Returns the weight unit, the dimension unit and the currency together as one tuple for a
    /// single store. The prepare step above takes no store argument.
    /// </summary>
    Task<(MeasureWeight MeasureWeight, MeasureDimension MeasureDimension, Currency BaseCurrency)> GetMeasureValuesAsync(int storeId);
    /// <summary>
    /// Turns the request's package items into a list of packages, guided by the packing type, the
    /// customer and the checkout attributes XML.
    /// </summary>
    Task<IList<NopShipmentPackage>> PrepareNopPackagesAsync(
        PackingType packingType,
        IList<GetShippingOptionRequest.PackageItem> packageItems,
        Customer customer,
        string checkoutAttributesXml);
    Task<GetShippingOptionResponse> GetShippingOptionsAsync(
        GetShippingOptionRequest getShippingOptionRequest);
    Task<GetShippingRateResponse> GetShippingRatesAsync(GetShippingRateRequest shippingRateRequest);
    Task<string> GetOptionNameAsync(string productCode, int? languageId = null);
    Task<string> GetOptionDescriptionAsync(string productCode, int? languageId = null);
    Task<string> GetPickupOptionNameAsync(string productCode, int? languageId = null);
    /// <summary>
    /// Works from the shipping option name, not from a product code, so it maps a chosen option
    /// back to the carrier.
    /// </summary>
    Task<bool> IsPickupOptionAsync(string shippingOptionName);
    Task<string> GetProductOfOptionAsync(string shippingOptionName);
    Task<IList<SwissPostPickupPoint>> GetPickupPointListAsync(string countryCode, string postalCode, string city, string? street = null);
    /// <summary>
    /// Generic over any nopCommerce entity, so a selected point can be kept against a customer or
    /// another entity. The storeId defaults to 0.
    /// </summary>
    Task<SwissPostSelectedPickupPoint?> GetSelectedPickupPointAsync<TEntity>(TEntity entity, int storeId = 0) where TEntity : BaseEntity;
    Task SaveSelectedPickupPointAsync<TEntity>(TEntity entity, SwissPostSelectedPickupPoint point, int storeId = 0) where TEntity : BaseEntity;
    Task<SwissPostSelectedPickupPoint?> GetOrderPickupPointAsync(Order order);
    Task SaveOrderPickupPointAsync(Order order, SwissPostSelectedPickupPoint point);
    /// <summary>
    /// Checks a stored point against the shipping country code given by the caller.
    /// </summary>
    bool IsSelectedPointValidFor(SwissPostSelectedPickupPoint point, string shippingCountryCode);
    /// <summary>
    /// Returns an author and authorKey pair for the customer, the address and the named service.
    /// </summary>
    Task<(string Id, string Verified)> RegisterPickPostUserAsync(
        Customer customer, Address address, string service);
    Task<GetShippingLabelResponse> GetShippingLabelAsync(GetShippingLabelRequest createLabelRequest);
    Task<GetReturnLabelResponse> GetReturnLabelAsync(GetReturnLabelRequest createLabelRequest);
    /// <summary>
    /// Needs both the shipment and the tracking number of the label to discard.
    /// </summary>
    Task<GetDiscardLabelResponse> DiscardLabelAsync(Shipment shipment, string trackingNumber);
    Task<Shipment> CreateShipmentsAsync(Order order);
    Task DeleteShipmentAsync(Shipment shipment);
    string GetShippingLabelsFolder();
    string GetReturnLabelsFolder();
    /// <summary>
    /// Takes one string of tracking numbers and returns a list of file paths.
    /// </summary>
    IList<string> GetShippingLabelFilePath(string trackingNumbers);
    IList<string> GetReturnLabelFilePath(string trackingNumbers);
    /// <summary>
    /// Uses the probe settings passed in, not the saved ones.
    /// </summary>
    Task<string> TestLabelAsync(SwissPostShippingSettings probeSettings, Address originAddress, string storeName);
    /// <summary>
    /// Returns a count, not a list of points.
    /// </summary>
    Task<int> TestPickupPointsAsync(SwissPostShippingSettings probeSettings, string zip, string city);
    Task<IList<ShipmentStatusEvent>> GetShipmentEventsAsync(string trackingNumber);
}
