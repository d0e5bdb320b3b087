/*
 * Defines the data passed to and returned from the carrier calls: packages, rate requests and
 * results, and label requests and responses. Shipping and return label requests share their fields
 * through GetCommonLabelRequest. Every response type shares the error and warning lists of
 * SwissPostResponse, and with them its success rule.
 */
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

/// <summary>A package to ship: weight in kg, dimensions in cm.</summary>
public class NopShipmentPackage
{
    public decimal Weight { get; set; }
    public decimal Length { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
}

/// <summary>Rates asked for packages already made (label form, checkout).</summary>
public class GetShippingRateRequest
{
    public int StoreId { get; set; }
    public bool ShowAllRates { get; set; }
    /// <summary>
    /// Starts as an empty list, so packages can be added without a null check; the other list
    /// properties here are initialized the same way.
    /// </summary>
    public IList<NopShipmentPackage> Items { get; set; } = [];
    public Customer Customer { get; set; }
    public Address ShippingAddress { get; set; }
    public Warehouse WarehouseFrom { get; set; }
    public Country CountryFrom { get; set; }
    public StateProvince StateProvinceFrom { get; set; }
    public string ZipPostalCodeFrom { get; set; }
    public string CountyFrom { get; set; }
    public string CityFrom { get; set; }
    public string AddressFrom { get; set; }
}

public class ShippingRate
{
    public string Name { get; set; }
    public string Description { get; set; }
    public decimal Rate { get; set; }
    public string TransitDays { get; set; }
    public string ProductCode { get; set; }
    public bool HasRate { get; set; }
    public bool IsBulky { get; set; }
}

/// <summary>Errors and warnings of a carrier call; successful without errors.</summary>
public abstract class SwissPostResponse
{
    public IList<string> Errors { get; set; } = [];
    public IList<string> Warnings { get; set; } = [];
    /// <summary>
    /// Warnings never affect success; only an entry in Errors makes the response fail.
    /// </summary>
    public bool Success => !Errors.Any();
    public void AddError(string error) => Errors.Add(error);
    public void AddWarning(string warning) => Warnings.Add(warning);
}

public class GetShippingRateResponse : SwissPostResponse
{
    public IList<ShippingRate> ShippingRates { get; set; } = [];
}

/// <summary>What a shipping or return label is made of.</summary>
public class GetCommonLabelRequest
{
    public Order Order { get; set; }
    public Shipment Shipment { get; set; }
    public Address AddressFrom { get; set; }
    public Address AddressTo { get; set; }
    public IList<NopShipmentPackage> Items { get; set; } = [];
    public string ProductCode { get; set; }
    public string Reference { get; set; }
    public string DeliveryInstruction { get; set; }
    public bool IsBulky { get; set; }
    public bool Signature { get; set; }
    public bool SaturdayDelivery { get; set; }
    public bool Assurance { get; set; }
    public bool Fragile { get; set; }
    public bool ManualProcessing { get; set; }
    public bool PersonalDelivery { get; set; }
    public bool NotifyRecipient { get; set; }
    public string PickupPointId { get; set; }
    public string PickupService { get; set; }
    public string PickupZip { get; set; }
    public string PickupCity { get; set; }
    public string PickupUserId { get; set; }
}

/// <summary>
/// Adds nothing to the common fields and carries exactly what GetCommonLabelRequest defines.
/// </summary>
public class GetShippingLabelRequest : GetCommonLabelRequest
{
}

public class GetReturnLabelRequest : GetCommonLabelRequest
{
    public bool SendLabelByEmail { get; set; }
}

public class GetShippingLabelResponse : SwissPostResponse
{
    public bool IsSpecimen { get; set; }
    public IList<string> TrackingNumbers { get; set; } = [];
}

/// <summary>
/// A return label response carries the same tracking numbers and specimen flag as a shipping label
/// response, plus the address it was emailed to.
/// </summary>
public class GetReturnLabelResponse : GetShippingLabelResponse
{
    public string EmailedTo { get; set; }
}

public class GetDiscardLabelResponse : SwissPostResponse
{
}
