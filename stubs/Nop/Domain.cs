// Stand-in for nopCommerce's domain model (Nop.Core.Domain.*): the entities, settings, enums and events the plug-in reads
// and writes, as plain classes. Not nopCommerce's code; written from the plug-in's call sites.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// Only two members here; nopCommerce also defines ManageStockByAttributes.
    /// </summary>
    public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1 }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Weight { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        /// <summary>
        /// Defaults to true here, unlike nopCommerce's Product, whose flags start false.
        /// </summary>
        public bool IsShipEnabled { get; set; } = true;
        public bool IsFreeShipping { get; set; }
        public bool UseMultipleWarehouses { get; set; }
        public int WarehouseId { get; set; }
        public ManageInventoryMethod ManageInventoryMethod { get; set; }
        public int StockQuantity { get; set; }
    }

    public class ProductWarehouseInventory : BaseEntity
    {
        public int ProductId { get; set; }
        public int WarehouseId { get; set; }
        public int StockQuantity { get; set; }
        public int ReservedQuantity { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = [];
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        /// <summary>
        /// Filled with a new Guid on construction here, whereas nopCommerce's Customer starts with
        /// an empty Guid.
        /// </summary>
        public Guid CustomerGuid { get; set; } = Guid.NewGuid();
        public string Email { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? BillingAddressId { get; set; }
        /// <summary>
        /// nopCommerce's Customer has no such flag; admin rights there come from customer roles.
        /// </summary>
        public bool IsAdmin { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string CheckoutAttributes => "CheckoutAttributes";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Starts at 1 here, whereas a new nopCommerce Currency starts at 0 like any unset decimal.
        /// </summary>
        public decimal Rate { get; set; } = 1;
        public bool Published { get; set; } = true;
    }

    public class MeasureWeight : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public decimal Ratio { get; set; } = 1;
        public int DisplayOrder { get; set; }
    }

    public class MeasureDimension : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public decimal Ratio { get; set; } = 1;
        public int DisplayOrder { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class MeasureSettings : ISettings
    {
        public int BaseWeightId { get; set; }
        public int BaseDimensionId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public int LanguageId { get; set; }
        public string LocaleValue { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class EmailAccountSettings : ISettings
    {
        public int DefaultEmailAccountId { get; set; }
    }

    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public enum QueuedEmailPriority { Low = 0, High = 5 }

    public class QueuedEmail : BaseEntity
    {
        public QueuedEmailPriority Priority { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string AttachmentFilePath { get; set; }
        public string AttachmentFileName { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public int EmailAccountId { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;
    using Nop.Core.Domain.Shipping;

    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity
    {
        /// <summary>
        /// Filled with a new Guid on construction here, whereas nopCommerce's Order starts with an
        /// empty one.
        /// </summary>
        public Guid OrderGuid { get; set; } = Guid.NewGuid();
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public ShippingStatus ShippingStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public int CustomerLanguageId { get; set; }
        public string ShippingMethod { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public string CustomOrderNumber { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderTotal { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal? ItemWeight { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
        public decimal WeightAdjustment { get; set; }
    }

    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Only three members here; nopCommerce also has PartiallyRefunded, Refunded and Voided.
    /// </summary>
    public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30 }
}

namespace Nop.Core.Domain.Shipping
{
    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public decimal? TotalWeight { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public DateTime? ReadyForPickupDateUtc { get; set; }
        public string AdminComment { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
        public int WarehouseId { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public int ShippingOriginAddressId { get; set; }
        public List<string> ActiveShippingRateComputationMethodSystemNames { get; set; } = [];
        public bool EstimateShippingCartPageEnabled { get; set; }
        public bool EstimateShippingProductPageEnabled { get; set; }
        public bool EstimateShippingCityNameEnabled { get; set; }
    }

    public class ShippingOption
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public string Description { get; set; }
        public int? TransitDays { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public bool IsPickupInStore { get; set; }
    }

    public enum ShippingStatus
    {
        ShippingNotRequired = 10, NotYetShipped = 20, PartiallyShipped = 25, Shipped = 30, ReadyForPickup = 35, Delivered = 40
    }

    public class Warehouse : BaseEntity
    {
        public string Name { get; set; }
        public int AddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string CompanyName { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
        public string Name { get; set; }
    }
}
