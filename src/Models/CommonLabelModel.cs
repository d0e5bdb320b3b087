/*
 * A record that carries everything an admin form needs to build one shipping label: the chosen
 * service and packing options, delivery flags, pickup point data, sender and recipient addresses,
 * packages, rates, shipment items, and any warnings or errors. The constructor pre-creates every
 * collection and both addresses. Each option list sits beside the scalar that holds the chosen
 * value, and unit and currency strings travel with the data unconverted.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    /// <summary>
    /// Common Label model
    /// </summary>
    public record CommonLabelModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Every list and both address models start empty rather than null, so a new instance can
        /// be rendered or appended to straight away. ASP.NET Core model binding sets properties
        /// after construction and may replace these defaults.
        /// </summary>
        public CommonLabelModel()
        {
            Warnings = new List<string>();
            Errors = new List<string>();

            AvailableCarrierServices = new List<SelectListItem>();
            AvaliablePackingTypes = new List<SelectListItem>();
            AvailableDeliveryInstructions = new List<SelectListItem>();
            AvailablePickupPoints = new List<SelectListItem>();

            Items = new List<ShipmentItemModel>();
            Packages = new List<PackageModel>();
            ShippingRates = new List<ShippingRateModel>();

            AddressFrom = new AddressModel();
            AddressTo = new AddressModel();

            ExistingAddressesFrom = new List<SelectListItem>();
            ExistingAddressesTo = new List<SelectListItem>();
        }

        #endregion Ctor

        #region Properties
        public int OrderId { get; set; }
        public int ShipmentId { get; set; }
        
        /// <summary>
        /// Flag to indicate if this is return label
        /// </summary>
        public bool IsReturnLabel { get; set; }        

        /// <summary>
        /// Carrier service
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.CarrierService")]
        public string CarrierService { get; set; }
        /// <summary>
        /// The option list is kept apart from the chosen value. SelectListItem values are strings,
        /// which match CarrierService directly.
        /// </summary>
        public IList<SelectListItem> AvailableCarrierServices { get; set; }

        /// <summary>
        /// Packing type
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.PackingType")]
        public int PackingType { get; set; }
        /// <summary>
        /// PackingType is an int while its options carry string values, so a chosen option's value
        /// must parse as an integer when bound back. For example, "3" binds to 3, and non-numeric
        /// text leaves a model-state error.
        /// </summary>
        public IList<SelectListItem> AvaliablePackingTypes { get; set; }

        // Main preferences for shipping
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.Reference")]
        public string Reference { get; set; }
        /// <summary>
        /// These option flags are plain bools, so each one is false unless it is set or posted as
        /// true.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.IsBulky")]
        public bool IsBulky { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.Signature")]
        public bool Signature { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.SaturdayDelivery")]
        public bool SaturdayDelivery { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.Assurance")]
        public bool Assurance { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.Fragile")]
        public bool Fragile { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.ManualProcessing")]
        public bool ManualProcessing { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.PersonalDelivery")]
        public bool PersonalDelivery { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.DeliveryInstruction")]
        public string DeliveryInstruction { get; set; }
        public IList<SelectListItem> AvailableDeliveryInstructions { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.NotifyRecipient")]
        public bool NotifyRecipient { get; set; }
        
        /// <summary>
        /// The pickup point is held as both an id and a name. Nothing here derives one from the
        /// other, so the code that fills the model must set both.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.PickupPointId")]
        public string PickupPointId { get; set; }
        public string PickupPointName { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.PickupUserId")]
        public string PickupUserId { get; set; }
        public IList<SelectListItem> AvailablePickupPoints { get; set; }
        /// <summary>
        /// ShowPickupPoint is independent of AvailablePickupPoints. It can be true while the list
        /// is empty, or false while the list has entries.
        /// </summary>
        public bool ShowPickupPoint { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.SendLabelByEmail")]
        public bool SendLabelByEmail { get; set; }

        public bool IsInternational { get; set; }
        public bool IsPrintPreview { get; set; }

        /// <summary>
        /// These are plain strings shown alongside rates, dimensions and weights. The record
        /// performs no currency or unit conversion.
        /// </summary>
        public string PrimaryStoreCurrencyCode { get; set; }
        public string BaseDimensionIn { get; set; }
        public string BaseWeightIn { get; set; }

        /// <summary>
        /// From
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.AddressFrom")]
        public AddressModel AddressFrom { get; set; }
        /// <summary>
        /// AddressFromId is stored separately from the AddressFrom model, and nothing in the record
        /// keeps the two in step. The same holds for AddressToId and AddressTo.
        /// </summary>
        public int AddressFromId { get; set; }
        public IList<SelectListItem> ExistingAddressesFrom { get; set; }

        /// <summary>
        /// To
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingLabelModel.AddressTo")]
        public AddressModel AddressTo { get; set; }
        public int AddressToId { get; set; }
        public IList<SelectListItem> ExistingAddressesTo { get; set; }
        public string ShippingAddressGoogleMapsUrl { get; set; }

        /// <summary>
        /// Packages and ShippingRates start empty. An empty rate list after a lookup is an ordinary
        /// state, not an error.
        /// </summary>
        public IList<PackageModel> Packages { get; set; }
        public IList<ShippingRateModel> ShippingRates { get; set; }
        /// <summary>
        /// Items is typed as List rather than IList, unlike the other collections, so callers get
        /// List-only members such as AddRange.
        /// </summary>
        public List<ShipmentItemModel> Items { get; set; }

        /// <summary>
        /// Warnings and Errors start empty and are separate lists. Code can check Errors.Count to
        /// tell failures apart from notices.
        /// </summary>
        public IList<string> Warnings { get; set; }
        public IList<string> Errors { get; set; }

        #endregion Properties
    }
}
