using Nop.Core;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

/// <summary>
/// A price of a product in a zone: for a weight band up to <see cref="Weight"/> kg, or per started kg when <see cref="IsPerKg"/>.
/// </summary>
public class SwissPostRate : BaseEntity
{
    public string Product { get; set; }
    public int Zone { get; set; }
    public decimal Weight { get; set; }
    public decimal Price { get; set; }
    public bool IsPerKg { get; set; }
}
