// Stand-in for the maker's licence component (`TestDataPlugin`), which talks to the maker's licence server.
// That server can't be reached, so this stand-in always refuses: the status is Unregistered, there is no trial end,
// a trial renewal is refused with an error, and test data stays off. Only the plug-in's own checks decide what that
// status allows. Compiled into the plug-in's build (linked file).
namespace MelveVo.Plugin.Shipping.SwissPostShipping;

public class TestDataPlugin
{
    private readonly List<string> _errors = [];

    public bool showWeight => false;
    public bool useRealShipping => true;
    public decimal setWeight => 0;

    public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Unregistered);

    public Task<string> GetMessageAboutLicenceAsync()
        => Task.FromResult("No licence is registered for this store: the licence server refused the request.");

    public Task<string> GetStoreUrlAsync() => Task.FromResult(string.Empty);

    public string GetTrialPeriodEnd() => string.Empty;

    public Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();
        _errors.Add("The licence server refused to renew the trial period.");
        return Task.FromResult(false);
    }

    public string GetDebug() => "Licence server: trial renewal refused.";

    public bool HasErrors() => _errors.Any();

    public IEnumerable<string> GetErrors() => _errors;
}
