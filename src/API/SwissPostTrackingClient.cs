/*
 * Tracking client that never calls an endpoint: GetEventsAsync always returns a new empty event
 * list. When debug output is on and a logger is present, it also logs a hint.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Services.Shipping.Tracking;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

/// <summary>
/// Optionales Tracking-Client-Interface. Die API-Definition enthält keinen
/// öffentlichen Tracking-Endpunkt. Der Client liefert deshalb eine leere Ereignisliste.
/// </summary>
public interface ISwissPostTrackingClient
{
    Task<IList<ShipmentStatusEvent>> GetEventsAsync(string identCode);
}

public class SwissPostTrackingClient : ISwissPostTrackingClient
{
    /// <summary>
    /// Shared by all instances; once set, the hint is not logged again in this process.
    /// </summary>
    private static bool _loggedTrackingHint;
    private readonly SwissPostShippingSettings _settings;
    private readonly Logger.ZENDATRALogger? _zendatraLogger;

    public SwissPostTrackingClient(SwissPostShippingSettings settings, Logger.ZENDATRALogger? zendatraLogger)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
    }

    public async Task<IList<ShipmentStatusEvent>> GetEventsAsync(string identCode)
    {
        // All three conditions must hold, so without a logger or with debug off nothing is logged
        // and the flag stays unset.
        if (!_loggedTrackingHint && _settings.showDebugInfo && _zendatraLogger != null)
        {
            _loggedTrackingHint = true;
            await _zendatraLogger.LogMessageAsync(
                "Swiss Post: optionaler Tracking-Endpunkt – Schnittstellendokumentation enthält aktuell keine öffentliche Tracking-Route.");
        }
        return new List<ShipmentStatusEvent>();
    }
}
