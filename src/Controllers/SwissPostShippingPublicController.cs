/*
 * Serves the storefront's AJAX endpoints for Swiss Post pickup points: listing the points near the
 * customer's shipping address, saving a chosen point and clearing it. Each endpoint returns JSON
 * with a success flag and, on failure, a localized message instead of an HTTP error status.
 * Listing and saving first check that pickup points are enabled, then pass a per-customer-and-IP
 * rate limit, then build the search context from the shipping address with an optional postal code
 * override. Saving looks up the submitted id in a freshly fetched list for that context, and
 * registers a PickPost user only when the stored selection can't be reused.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using DomainAddress = Nop.Core.Domain.Common.Address;
using DomainCustomer = Nop.Core.Domain.Customers.Customer;
using DomainStore = Nop.Core.Domain.Stores.Store;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Nop.Web.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

/// <summary>
/// Enforces antiforgery token validation on these POST actions, so the calling page must send the
/// token with each AJAX request.
/// </summary>
[AutoValidateAntiforgeryToken]
public class SwissPostShippingPublicController : BasePublicController
{
    #region Fields

    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ICustomerService _customerService;
    private readonly ICountryService _countryService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly ISwissPostClient _swissPostClient;
    private readonly SwissPostShippingSettings _settings;
    /// <summary>
    /// Copied from the settings once at construction, so it holds for the life of this controller
    /// instance.
    /// </summary>
    private readonly bool _showDebug;
    private readonly ZENDATRALogger _zendatraLogger = null;

    #endregion

    #region Ctor

    public SwissPostShippingPublicController(IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ICustomerService customerService,
        ICountryService countryService,
        ILocalizationService localizationService,
        ILogger logger,
        ISwissPostClient swissPostClient,
        SwissPostShippingSettings settings,
        ZENDATRALogger zendatraLogger)
    {
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _customerService = customerService;
        _countryService = countryService;
        _localizationService = localizationService;
        _logger = logger;
        _swissPostClient = swissPostClient;
        _settings = settings;
        _showDebug = settings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes a debug line only when debug output is enabled and a logger was injected; otherwise
    /// it returns without doing anything.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (!_showDebug || _zendatraLogger == null)
            return;
        await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion

    #region Pickup point serialization

    /// <summary>
    /// Prefixes the key with the plugin's display resource path and returns the localized string
    /// the localization service gives back for it.
    /// </summary>
    private async Task<string> TranslateOrDefaultAsync(string key)
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.Display." + key);
    }

    /// <summary>
    /// Rate-limit: max X lookups per customer per minute (current customer and IP)
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentQueue<DateTime>> _searchRateLimitTracker = new();
    /// <summary>
    /// Static like the tracker, so one cleanup timestamp is shared by every request to this
    /// controller type.
    /// </summary>
    private static DateTime _lastCleanup = DateTime.UtcNow;

    /// <summary>
    /// Sliding one-minute window kept per customer id and IP pair; listing and saving both draw on
    /// the same budget. Returns false without recording the attempt once the window is full.
    /// </summary>
    private async Task<bool> AllowPickupPointSearchAsync()
    {
        var now = DateTime.UtcNow;
        var window = TimeSpan.FromMinutes(1);

        // Periodically clean up old entries (no timer thread needed in a plugin)
        if (now - _lastCleanup > TimeSpan.FromMinutes(5))
        {
            _lastCleanup = now;
            // Iterates over a snapshot so that entries can be removed while other requests add to
            // the dictionary; a key is dropped only when none of its timestamps fall inside the
            // last minute.
            foreach (var kvp in _searchRateLimitTracker.ToArray())
            {
                if (!kvp.Value.Any(t => now - t < window))
                    _searchRateLimitTracker.TryRemove(kvp.Key, out _);
            }
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var ip = string.Empty;
        // A failure to read the IP leaves it empty, so the key falls back to the customer id
        // alone.
        try { ip = _webHelper.GetCurrentIpAddress(); } catch { }

        // A missing customer gives id 0, so all such requests from one IP share one bucket.
        var key = $"{customer?.Id ?? 0}:{ip}";
        var queue = _searchRateLimitTracker.GetOrAdd(key, _ => new ConcurrentQueue<DateTime>());

        // Timestamps are queued in order, so dequeuing from the front until one is inside the
        // window removes every stale entry; for example, with entries at 10s and 50s and now at
        // 80s, the first (70s old) is removed and the second (30s old) stays, leaving a count of
        // 1.
        while (queue.TryPeek(out var time) && now - time > window)
            queue.TryDequeue(out _);

        if (queue.Count >= SwissPostShippingDefaults.PickupPointSearchesPerMinute)
            return false;

        queue.Enqueue(now);
        return true;
    }

    /// <summary>
    /// Projects a point into an anonymous object whose lower-case property names become the JSON
    /// fields the client reads; Street is sent as address and Zip as postalCode.
    /// </summary>
    private static object SerializePickupPoint(SwissPostPickupPoint point)
    {
        return new
        {
            id = point.Id,
            ppNumber = point.PpNumber,
            service = point.Service,
            name = point.Name,
            address = point.Street,
            postalCode = point.Zip,
            city = point.City,
            hint = point.Hint,
            distance = point.GetDistanceText(),
            openingHours = point.OpeningHours,
            latitude = point.Latitude,
            longitude = point.Longitude,
            text = point.GetDisplayName() + " \uFF5C " + (point.Service == SwissPostShippingDefaults.PickupServiceMyPost24 ? "MyPost24" : "PickPost") + " \uFF5C Colis PostÔøΩ"
        };
    }


    #endregion

    #region Customer search context

    /// <summary>
    /// Builds the search location from the current customer's shipping address; the country always
    /// comes from that address and can't be overridden. With no shipping address, all four values
    /// are null.
    /// </summary>
    private async Task<(string countryCode, string postalCode, string city, string street)> GetSearchContextAsync(string postalCodeOverride)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var address = await _customerService.GetCustomerShippingAddressAsync(customer);
        var country = address == null ? null : await _countryService.GetCountryByAddressAsync(address);

        var countryCode = country?.TwoLetterIsoCode;
        var postalCode = address?.ZipPostalCode;
        var city = address?.City;
        var street = address?.Address1;

        // The storefront search box (AllowSearch) is the only place where the customer may override
        // the search postal code. Checkout display and selection always use the cart's shipping address.
        if (_settings.PickupPointAllowSearch && !string.IsNullOrWhiteSpace(postalCodeOverride))
        {
            // An override that matches the address postal code after trimming, such as " 8001 "
            // against "8001", changes nothing and keeps city and street; a different one such as
            // "3000" replaces the postal code and clears city and street, so the search runs on
            // the new postal code alone.
            if (!string.Equals(postalCodeOverride.Trim(), (postalCode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                postalCode = postalCodeOverride.Trim();
                city = null;
                street = null;
            }
        }

        return (countryCode, postalCode, city, street);
    }

    #endregion

    #region Pickup point actions

    [HttpPost]
    public async Task<IActionResult> PickupPoints(string postalCode)
    {
        try
        {
            if (!_settings.PickupPointsEnabled)
            {
                var messageDisabled = await TranslateOrDefaultAsync("PickupPointsDisabled");
                return Json(new { success = false, message = messageDisabled });
            }

            if (!await AllowPickupPointSearchAsync())
            {
                var messageTooMany = await TranslateOrDefaultAsync("PickupPointsTooManySearches");
                return Json(new { success = false, message = messageTooMany });
            }

            var (countryCode, searchPostalCode, city, street) = await GetSearchContextAsync(postalCode);
            // Both a country code and a postal code are needed before calling Swiss Post; city and
            // street may be null.
            if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(searchPostalCode))
            {
                var messageMissing = await TranslateOrDefaultAsync("PickupPointsMissingAddress");
                return Json(new { success = false, message = messageMissing });
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var points = await _swissPostClient.GetPickupPointListAsync(countryCode, searchPostalCode, city, street);
            var selected = await _swissPostClient.GetSelectedPickupPointAsync(customer, store.Id);
            // A stored selection is reported as selected only if it still appears in the list just
            // fetched, compared by id without regard to case, so the client never pre-selects a
            // point it isn't shown.
            var selectedId = selected != null && points.Any(p => string.Equals(p.Id, selected.Id, StringComparison.OrdinalIgnoreCase))
                ? selected.Id
                : null;

            await LogDebugAsync($"Pickup points loaded: {countryCode} {searchPostalCode}/{city}, count {points.Count}, selected {selectedId}");

            var response = new
            {
                success = true,
                countryCode = countryCode,
                postalCode = searchPostalCode,
                selectedId = selectedId,
                selectedUserId = selectedId == null ? null : selected?.UserId,
                points = points.Select(SerializePickupPoint).ToList(),
                message = points.Any() ? null : await TranslateOrDefaultAsync("PickupPointsNoneFound")
            };

            return Json(response);
        }
        catch (Exception ex)
        {
            // Every exception, the Swiss Post call included, ends here and becomes a localized
            // error JSON, so the client always receives a response with success set to false.
            await _logger.ErrorAsync(PluginLog.SystemName + ": Pickup point search failed. " + ex.Message, ex);
            var messageError = await TranslateOrDefaultAsync("PickupPointsLoadError");
            return Json(new { success = false, message = messageError });
        }
    }

    /// <summary>
    /// The submitted id must match a point in a list fetched on the server for the same search
    /// context, so the client can only save a point that Swiss Post returned for that context.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SavePickupPoint(string id, string service, string postalCode)
    {
        try
        {
            if (!_settings.PickupPointsEnabled)
            {
                var messageDisabled = await TranslateOrDefaultAsync("PickupPointsDisabled");
                return Json(new { success = false, message = messageDisabled });
            }

            if (!await AllowPickupPointSearchAsync())
            {
                var messageTooMany = await TranslateOrDefaultAsync("PickupPointsTooManySearches");
                return Json(new { success = false, message = messageTooMany });
            }

            // A null or blank id is trimmed to empty and rejected before any Swiss Post call is
            // made.
            id = (id ?? string.Empty).Trim();
            if (id.Length == 0)
            {
                var messageMissingPoint = await TranslateOrDefaultAsync("PickupPointsInvalidSelection");
                return Json(new { success = false, message = messageMissingPoint });
            }

            var (countryCode, searchPostalCode, city, street) = await GetSearchContextAsync(postalCode);
            if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(searchPostalCode))
            {
                var messageAddress = await TranslateOrDefaultAsync("PickupPointsMissingAddress");
                return Json(new { success = false, message = messageAddress });
            }

            var points = await _swissPostClient.GetPickupPointListAsync(countryCode, searchPostalCode, city, street);
            var point = points.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (point == null)
            {
                var messageNoPoint = await TranslateOrDefaultAsync("PickupPointsNotFound");
                return Json(new { success = false, message = messageNoPoint });
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            // A shipping address is required here as well as for the search, because PickPost
            // registration is done with it.
            if (shippingAddress == null)
            {
                var messageNoAddr = await TranslateOrDefaultAsync("PickupPointsMissingAddress");
                return Json(new { success = false, message = messageNoAddr });
            }

            var existing = await _swissPostClient.GetSelectedPickupPointAsync(customer, store.Id);
            string userId;
            string verified;
            // The existing PickPost user and its verification state are reused only when a user id
            // is stored and the new point has the same service, compared without regard to case; a
            // change of service or a missing user id leads to a new registration.
            if (existing != null && !string.IsNullOrWhiteSpace(existing.UserId) && string.Equals(existing.Service, point.Service, StringComparison.OrdinalIgnoreCase))
            {
                userId = existing.UserId;
                verified = existing.Verified;
            }
            else
            {
                try
                {
                    (userId, verified) = await _swissPostClient.RegisterPickPostUserAsync(customer, shippingAddress, point.Service);
                }
                catch (Exception registrationEx)
                {
                    // The exception message goes into the log text only for SwissPostApiException;
                    // other exceptions are still passed to the logger as the exception argument.
                    await _logger.ErrorAsync($"{PluginLog.SystemName}: Pickup point registration failed for customer {customer?.Id}. {(registrationEx is SwissPostApiException ? registrationEx.Message : string.Empty)}", registrationEx);
                    var messageRegFail = await TranslateOrDefaultAsync("PickupPointsRegistrationFailed");
                    return Json(new { success = false, message = messageRegFail });
                }
            }

            // The stored name is the display name rather than the raw Name, and the country code
            // comes from the search context.
            var selection = new SwissPostSelectedPickupPoint
            {
                Id = point.Id,
                PpNumber = point.PpNumber,
                Service = point.Service,
                Name = point.GetDisplayName(),
                Street = point.Street,
                Zip = point.Zip,
                City = point.City,
                CountryCode = countryCode,
                UserId = userId,
                Verified = verified,
                SelectedOnUtc = DateTime.UtcNow
            };

            // The selection is stored per customer and per store, and the same store id is used
            // when it is read back in PickupPoints.
            await _swissPostClient.SaveSelectedPickupPointAsync(customer, selection, store.Id);
            await LogDebugAsync($"Pickup point saved for customer {customer?.Id} with point {selection.Id} ({selection.Name}) userId {userId}");

            return Json(new
            {
                success = true,
                id = selection.Id,
                name = selection.Name,
                userId = selection.UserId
            });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName + ": Pickup point selection failed.", ex);
            var messageError = await TranslateOrDefaultAsync("PickupPointsSaveError");
            return Json(new { success = false, message = messageError });
        }
    }

    /// <summary>
    /// Saves a null selection for the current customer and store to clear it; unlike the other two
    /// actions it skips the enabled check and the rate limit.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ClearPickupPoint()
    {
        try
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            await _swissPostClient.SaveSelectedPickupPointAsync(customer, null, store.Id);

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName + ": Pickup point clear failed.", ex);
            // The failure response has no message, unlike the other actions.
            return Json(new { success = false });
        }
    }

    #endregion
}
