using Nop.Core;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

/// <summary>
/// A zone rule: destination country (0 = any country) and an optional ZIP range map to a zone number.
/// Several rules may share one zone number and its name.
/// </summary>
public class SwissPostZone : BaseEntity
{
    public int Zone { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int CountryId { get; set; }
    public string ZipFrom { get; set; }
    public string ZipTo { get; set; }
    public int DisplayOrder { get; set; }
}
