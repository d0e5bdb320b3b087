/*
 * Exercises the admin label workflow end to end. PlaceOrderAsync starts a host, activates the
 * plug-in as a shipping method, has a shopper who is not signed in check out with its Economy
 * option, and sets the shipping address's country. CreateLabelAsync posts a two-package label form
 * that callers can amend. The tests then inspect the shipment, label files, order notes and pages
 * as labels are created, reprinted, refused and discarded.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>Shipping labels of an order (SwissPostShippingAdminController), through the example host.</summary>
public class LabelTests
{
    /// <summary>Places the demo shopper's cart as an order shipped with the plug-in; returns the host and the order.</summary>
    public static async Task<(HostFixture Host, Order Order)> PlaceOrderAsync(string country = "CH")
    {
        var host = await HostFixture.StartAsync();
        await host.InScopeAsync(async s =>
        {
            var settingService = s.GetRequiredService<ISettingService>();
            var shippingSettings = await settingService.LoadSettingAsync<ShippingSettings>();
            // The plug-in must be listed as an active rate computation method before its option
            // can be chosen at checkout.
            shippingSettings.ActiveShippingRateComputationMethodSystemNames.Add(PluginLog.SystemName);
            await settingService.SaveSettingAsync(shippingSettings);
            return true;
        });
        var shopper = await host.ClientAsync();
        // An option value is the option name and the method's system name joined by three
        // underscores.
        await shopper.PostFormAsync("/Checkout/SelectShippingOption", ("shippingoption", $"Economy parcel to pickup point___{PluginLog.SystemName}"));
        var placed = await shopper.PostAsync("/Checkout/Confirm", null);
        // The order id is the last path segment of the redirect target, e.g. a Location ending in
        // /17 gives 17.
        var orderId = int.Parse(placed.Headers.Location!.OriginalString.Split('/').Last());
        var order = await host.InScopeAsync(async s =>
        {
            var order = s.GetRequiredService<IRepository<Order>>().Table.Single(o => o.Id == orderId);
            var address = s.GetRequiredService<IRepository<Address>>().Table.Single(a => a.Id == order.ShippingAddressId);
            // The country is looked up by its two-letter code, e.g. DE for the foreign-address
            // test, while the default CH is the case labels are created for.
            address.CountryId = s.GetRequiredService<IRepository<Country>>().Table.Single(c => c.TwoLetterIsoCode == country).Id;
            return order;
        });
        // The host is returned undisposed; callers own it and dispose it with await using.
        return (host, order);
    }

    /// <summary>
    /// Entries in more replace defaults that have the same key, and new keys are appended. For
    /// example, ("CarrierService", "XYZ") drops ECO, while ("Signature", "true") is simply added. A
    /// shipmentId of 0 is used while the order has no shipment yet.
    /// </summary>
    public static Task<HttpResponseMessage> CreateLabelAsync(HttpClient admin, Order order, int shipmentId, params (string Key, string Value)[] more)
    {
        (string Key, string Value)[] fields =
        [
            ("OrderId", order.Id.ToString()), ("ShipmentId", shipmentId.ToString()), ("AddressFromId", "1"), ("AddressToId", order.ShippingAddressId.ToString()),
            ("CarrierService", "ECO"), ("Reference", "Order " + order.Id), ("Packages[0].Weight", "2"), ("Packages[0].Length", "30"), ("Packages[0].Width", "20"),
            ("Packages[0].Height", "10"), ("Packages[1].Weight", "2.5"), ("Packages[1].Length", "30"), ("Packages[1].Width", "25"), ("Packages[1].Height", "15")
        ];
        return admin.PostFormAsync("/Admin/SwissPostShippingAdmin/Shipments", [.. fields.Where(f => more.All(m => m.Key != f.Key)), .. more]);
    }

    /// <summary>
    /// SingleOrDefault gives null when the order has no shipment and throws if it has more than
    /// one.
    /// </summary>
    private static Task<Shipment> ShipmentAsync(HostFixture host, Order order) => host.InScopeAsync(async s =>
        (await s.GetRequiredService<Nop.Services.Shipping.IShipmentService>().GetShipmentsByOrderIdAsync(order.Id)).SingleOrDefault());

    [Fact]
    public async Task CreateLabel_OneLabelPerPackage_WithTheOptionsCodes_SetsTrackingAndShipsTheShipment()
    {
        var (host, order) = await PlaceOrderAsync();
        await using var _ = host;
        var admin = await host.AdminAsync();
        Assert.Contains("class=\"create-label\"", await admin.GetStringAsync("/Admin/Order/Edit/" + order.Id));

        var response = await CreateLabelAsync(admin, order, 0, ("Signature", "true"), ("Fragile", "true"), ("NotifyRecipient", "true"));
        var page = await response.Content.ReadAsStringAsync();
        // Splitting on the marker yields one piece more than there are matches, so two label links
        // give three pieces.
        Assert.Equal(2, page.Split("class=\"label-file\"").Length - 1);

        var shipment = await ShipmentAsync(host, order);
        // The shipment keeps the codes of both packages in one string, separated by comma and
        // space.
        var codes = shipment.TrackingNumber.Split(", ");
        Assert.Equal(2, codes.Length);
        Assert.All(codes, code => Assert.True(SwissPostShippingDefaults.IsValidTrackingNumber(code)));
        Assert.NotNull(shipment.ShippedDateUtc);

        var files = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<ISwissPostClient>().GetShippingLabelFilePath(shipment.TrackingNumber)));
        Assert.Equal(2, files.Count);
        var label = Encoding.ASCII.GetString(File.ReadAllBytes(files.Single(f => Path.GetFileName(f).StartsWith(codes[0]))));
        Assert.StartsWith("%PDF", label);
        // Package weight 2 is printed as 2000 g, and the Signature and Fragile options appear as
        // codes after ECO.
        Assert.Contains("Services: ECO, SIGNATURE, FRAGILE   Weight: 2000 g", label);
        // The reference is followed by the package position, 1/2 for the first of two packages.
        Assert.Contains($"Reference: Order {order.Id} 1/2", label);

        var notes = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<IRepository<OrderNote>>().Table.Where(n => n.OrderId == order.Id).ToList()));
        Assert.Contains(notes, n => n.Note.StartsWith($"Shipping label created: {shipment.TrackingNumber}."));
        var details = await (await host.ClientAsync()).GetStringAsync("/Order/Details/" + order.Id);
        // On the customer's details page each code appears split into its characters 4 to 9 and
        // from 10 on, joined by an encoded space.
        Assert.All(codes, code => Assert.Contains($"{code[4..10]}%20{code[10..]}", details));

        var reprint = await admin.PostAsync($"/Admin/SwissPostShippingAdmin/RePrintShippingLabel?orderId={order.Id}&shipmentId={shipment.Id}", null);
        Assert.Equal(2, (await reprint.Content.ReadAsStringAsync()).Split("class=\"label-file\"").Length - 1);

        // Posting again for the now shipped shipment is refused, and the error shows as a
        // notification on the next page.
        await CreateLabelAsync(admin, order, shipment.Id);
        Assert.Contains("error: Plugins.Shipping.FNSSwissPost.ShipmentAlreadyShipped", await admin.NotificationsAsync());
    }

    [Fact]
    public async Task CreateLabel_ForAForeignAddressOrAnUnknownProduct_ShowsTheLabelFormWithItsError()
    {
        var (host, order) = await PlaceOrderAsync("DE");
        await using var _ = host;
        var admin = await host.AdminAsync();

        // Pages are HTML-decoded before matching, so encoded characters in the error text still
        // compare equal.
        var foreign = WebUtility.HtmlDecode(await (await CreateLabelAsync(admin, order, 0)).Content.ReadAsStringAsync());
        Assert.Contains("class=\"notification error label-error\">Export labels not supported", foreign);
        var unknown = WebUtility.HtmlDecode(await (await CreateLabelAsync(admin, order, 0, ("CarrierService", "XYZ"))).Content.ReadAsStringAsync());
        Assert.Contains("label-error\">Carrier service not supported", unknown);
        // Neither refused request leaves a shipment behind.
        Assert.Null(await ShipmentAsync(host, order));
    }

    [Fact]
    public async Task DiscardLabel_RemovesTrackingNumbersAndFiles_AndTheEmptyShipment()
    {
        var (host, order) = await PlaceOrderAsync();
        await using var _ = host;
        var admin = await host.AdminAsync();
        await CreateLabelAsync(admin, order, 0);
        var shipment = await ShipmentAsync(host, order);
        // The paths are read before the discard, because the tracking numbers they are looked up
        // by are removed by it.
        var files = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<ISwissPostClient>().GetShippingLabelFilePath(shipment.TrackingNumber)));
        Assert.Contains("class=\"discard-label\"", await admin.GetStringAsync("/Admin/Order/ShipmentDetails/" + shipment.Id));

        var response = await admin.PostAsync($"/Admin/SwissPostShippingAdmin/DiscardLabel?orderId={order.Id}&shipmentId={shipment.Id}", null);
        var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(reply.GetProperty("success").GetBoolean());
        Assert.Equal("/Admin/Order/Edit/" + order.Id, reply.GetProperty("url").GetString());
        Assert.All(files, file => Assert.False(File.Exists(file)));
        // With its tracking numbers gone, the shipment itself is removed.
        Assert.Null(await ShipmentAsync(host, order));
        var notes = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<IRepository<OrderNote>>().Table.Where(n => n.OrderId == order.Id).ToList()));
        // There is one discard note per label, so two for the default two packages.
        Assert.Equal(2, notes.Count(n => n.Note.StartsWith("The label ") && n.Note.EndsWith(" was discarded.")));
    }
}
