/*
 * Records an import outcome as a count plus error messages, where success simply means no errors
 * were recorded.
 */
namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services
{
    public class SwissPostImportResult
    {
        public int Count { get; set; }
        public IList<string> Errors { get; } = new List<string>();
        public bool Success => !Errors.Any();
    }
}
