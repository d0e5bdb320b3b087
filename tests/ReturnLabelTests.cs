/*
 * Tests return labels on an order that already has outbound labels. ShippedOrderAsync places an
 * order, creates its labels and sets or clears the shipment's delivery date.
 * CreateReturnLabelAsync fetches the return-label form for its anti-forgery token and posts a
 * two-package PRI return. The tests check the label files, the queued e-mails, reprinting, and the
 * refusal for an undelivered shipment.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>Return labels of a delivered shipment, through the example host.</summary>
public class ReturnLabelTests
{
    private static async Task<(HostFixture Host, Order Order, Shipment Shipment, HttpClient Admin)> ShippedOrderAsync(bool delivered)
    {
        var (host, order) = await LabelTests.PlaceOrderAsync();
        var admin = await host.AdminAsync();
        await LabelTests.CreateLabelAsync(admin, order, 0);
        var shipment = await host.InScopeAsync(s =>
        {
            var shipment = s.GetRequiredService<IRepository<Shipment>>().Table.Single(x => x.OrderId == order.Id);
            // delivered: true stamps the current UTC time; false clears the date.
            shipment.DeliveryDateUtc = delivered ? DateTime.UtcNow : null;
            return Task.FromResult(shipment);
        });
        return (host, order, shipment, admin);
    }

    /// <summary>
    /// The addresses run the opposite way to the outbound label: from the order's shipping address
    /// to address 1.
    /// </summary>
    private static async Task<HttpResponseMessage> CreateReturnLabelAsync(HttpClient admin, Order order, Shipment shipment, bool email)
    {
        // The form is fetched first only for its anti-forgery token, which the popup post must
        // carry.
        var form = await admin.GetStringAsync($"/Admin/SwissPostShippingAdmin/ReturnLabel?orderId={order.Id}&shipmentId={shipment.Id}");
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await admin.PostFormAsync("/Admin/SwissPostShippingAdmin/ReturnLabelPopup",
            ("__RequestVerificationToken", token), ("OrderId", order.Id.ToString()), ("ShipmentId", shipment.Id.ToString()),
            ("AddressFromId", order.ShippingAddressId.ToString()), ("AddressToId", "1"), ("CarrierService", "PRI"), ("SendLabelByEmail", email ? "true" : "false"),
            ("Packages[0].Weight", "1"), ("Packages[0].Length", "20"), ("Packages[0].Width", "20"), ("Packages[0].Height", "10"),
            ("Packages[1].Weight", "2"), ("Packages[1].Length", "30"), ("Packages[1].Width", "20"), ("Packages[1].Height", "10"));
    }

    /// <summary>
    /// Returns every queued e-mail in the database, so counts include any queued by earlier steps
    /// of the same test.
    /// </summary>
    private static Task<List<QueuedEmail>> EmailsAsync(HostFixture host)
        => host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<IRepository<QueuedEmail>>().Table.ToList()));

    [Fact]
    public async Task ReturnLabel_FormCreateWithGasAndReturnCodes_EmailedToTheCustomer_AndReprint()
    {
        var (host, order, shipment, admin) = await ShippedOrderAsync(delivered: true);
        await using var _ = host;
        Assert.Contains("class=\"return-label\"", await admin.GetStringAsync("/Admin/Order/ShipmentDetails/" + shipment.Id));
        Assert.Contains("Create return label", await admin.GetStringAsync($"/Admin/SwissPostShippingAdmin/ReturnLabel?orderId={order.Id}&shipmentId={shipment.Id}"));

        var page = await (await CreateReturnLabelAsync(admin, order, shipment, email: true)).Content.ReadAsStringAsync();
        Assert.Contains("Swiss Post return labels", page);
        // The return codes are stored as a generic attribute on the shipment, and
        // GetReturnLabelFilePath maps them to the label files.
        var codes = await host.InScopeAsync(async s => await s.GetRequiredService<Nop.Services.Common.IGenericAttributeService>().GetAttributeAsync<string>(shipment, SwissPostShippingDefaults.GenericAttributeReturnLabel));
        var files = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<ISwissPostClient>().GetReturnLabelFilePath(codes)));
        Assert.Equal(2, files.Count);
        Assert.All(files, file => Assert.Contains(Path.Combine("SwissPostShipping", "ReturnLabels"), file));
        var label = Encoding.ASCII.GetString(File.ReadAllBytes(files[0]));
        Assert.Contains("Swiss Post return label", label);
        // GAS is printed alongside the requested PRI service.
        Assert.Contains("Services: GAS, PRI", label);

        var emails = await EmailsAsync(host);
        // There is one e-mail per label, each with one label file attached. Both lists are sorted
        // before comparing, so their order does not matter.
        Assert.Equal(2, emails.Count);
        Assert.All(emails, email => Assert.Equal(("shopper@example.com", "Anna Muster", "shop@example.com", $"Your return label for order {order.CustomOrderNumber}"),
            (email.To, email.ToName, email.From, email.Subject)));
        Assert.Equal(files.OrderBy(f => f), emails.Select(e => e.AttachmentFilePath).OrderBy(f => f));

        var reprint = await admin.PostAsync($"/Admin/SwissPostShippingAdmin/RePrintReturnLabel?orderId={order.Id}&shipmentId={shipment.Id}", null);
        // Reprinting lists both return label files again.
        Assert.Equal(2, (await reprint.Content.ReadAsStringAsync()).Split("class=\"label-file\"").Length - 1);
    }

    [Fact]
    public async Task ReturnLabel_WithoutEmail_QueuesNone_AndAnUndeliveredShipmentIsRefused()
    {
        var (host, order, shipment, admin) = await ShippedOrderAsync(delivered: true);
        await using var _ = host;
        await CreateReturnLabelAsync(admin, order, shipment, email: false);
        // With SendLabelByEmail false, no e-mail is queued.
        Assert.Empty(await EmailsAsync(host));

        // After the delivery date is cleared, the same request is refused with a redirect and the
        // reason as an error notification, and still no e-mail is queued.
        await host.InScopeAsync(s => Task.FromResult(shipment.DeliveryDateUtc = null));
        var refused = await CreateReturnLabelAsync(admin, order, shipment, email: true);
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Contains("error: Transaction not allowed: the shipment has no tracking number or is not delivered yet.", await admin.NotificationsAsync());
        Assert.Empty(await EmailsAsync(host));
    }
}
