/*
 * Carries one zone entry for admin editing: a zone number and name, a description, a country, a
 * zip range and a display order. Each edited property is tied to a localized label by its resource
 * key.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    public record SwissPostZoneModel : BaseNopEntityModel
    {
        /// <summary>
        /// Both choice lists start empty rather than null.
        /// </summary>
        public SwissPostZoneModel()
        {
            AvailableCountries = [];
            AvailableZoneNames = [];
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.Zone")]
        public int Zone { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.Name")]
        public string Name { get; set; }

        /// <summary>
        /// Plain strings, with no label attribute, unlike the edited fields.
        /// </summary>
        public IList<string> AvailableZoneNames { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.Description")]
        public string Description { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.CountryId")]
        public int CountryId { get; set; }

        /// <summary>
        /// Country choices are MVC SelectListItem entries, as used by a dropdown.
        /// </summary>
        public IList<SelectListItem> AvailableCountries { get; set; }

        /// <summary>
        /// Shares CountryId's resource key, so both properties show the same label.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.CountryId")]
        public string CountryName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.ZipFrom")]
        public string ZipFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.ZipTo")]
        public string ZipTo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Zones.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }
    }
}
