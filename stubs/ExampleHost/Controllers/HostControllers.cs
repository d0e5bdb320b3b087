// Example host (stand-in for nopCommerce's public and admin pages): only the pages the plug-in hooks into: sign-in, add to cart,
// the checkout shipping-address and shipping-method steps and order confirmation, the public order details, the admin order and
// shipment pages and system warnings.
using MelveVo.Plugin.Shipping.SwissPostShipping;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Mvc.Filters;

namespace ExampleHost.Controllers;

public class HomeController(IWorkContext workContext, IRepository<Customer> customers, IConfiguration configuration,
    IRepository<Product> products, IRepository<ShoppingCartItem> cart) : Controller
{
    public async Task<IActionResult> Index()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        ViewBag.Products = products.Table.ToList();
        ViewBag.Cart = cart.Table.Where(item => item.CustomerId == customer.Id).ToList()
            .Select(item => (Product: products.Table.First(p => p.Id == item.ProductId), item.Quantity)).ToList();
        return View(customer);
    }

    /// <summary>Adds the product to the current customer's cart (nopCommerce's add to cart on the catalog pages).</summary>
    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        // Only the quantity and the product's existence are checked, unlike nopCommerce, which
        // also checks stock, quantity limits and the store; the store id below is fixed at 1.
        if (quantity <= 0 || !products.Table.Any(p => p.Id == productId))
            return RedirectToAction(nameof(Index));
        var line = cart.Table.FirstOrDefault(item => item.CustomerId == customer.Id && item.ProductId == productId);
        if (line != null)
        {
            line.Quantity += quantity;
            await cart.UpdateAsync(line);
        }
        else
            await cart.InsertAsync(new ShoppingCartItem { CustomerId = customer.Id, StoreId = 1, ProductId = productId, Quantity = quantity, ShoppingCartType = ShoppingCartType.ShoppingCart });
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public IActionResult Login(string email, string password)
    {
        // Passwords come from the DemoAccounts configuration section, unlike nopCommerce, which
        // checks the customer's stored password; sign-in is only a cookie holding the customer id.
        var expected = configuration.GetSection("DemoAccounts")[email ?? string.Empty];
        var customer = customers.Table.FirstOrDefault(c => c.Email == email);
        if (expected == null || expected != password || customer == null)
            return Unauthorized("Wrong e-mail or password.");
        Response.Cookies.Append(HostServices.CustomerCookie, customer.Id.ToString());
        return RedirectToAction(nameof(Index));
    }
}

public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, ICustomerService customerService,
    IAddressService addressService, IRepository<ShoppingCartItem> cart, IRepository<Product> products, IShippingPluginManager pluginManager,
    IGenericAttributeService genericAttributeService, ShippingSettings shippingSettings, IOrderService orderService,
    IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<Address> addresses, EventPublisher eventPublisher,
    IRepository<Customer> customers, IRepository<CustomerAddressMapping> customerAddresses) : Controller
{
    /// <summary>The shipping address step: the customer picks one of their addresses.</summary>
    public async Task<IActionResult> ShippingAddress()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var ids = customerAddresses.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.AddressId).ToList();
        ViewBag.Selected = customer.ShippingAddressId;
        return View(addresses.Table.Where(a => ids.Contains(a.Id)).ToList());
    }

    [HttpPost]
    public async Task<IActionResult> ShippingAddress(int addressId)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        if (!customerAddresses.Table.Any(m => m.CustomerId == customer.Id && m.AddressId == addressId))
            return RedirectToAction(nameof(ShippingAddress));
        customer.ShippingAddressId = addressId;
        await customers.UpdateAsync(customer);
        return RedirectToAction(nameof(ShippingMethod));
    }

    private async Task<(GetShippingOptionRequest Request, List<ShippingOption> Options, List<string> Errors)> GetOptionsAsync()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var origin = await addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId);
        var request = new GetShippingOptionRequest
        {
            Customer = customer,
            StoreId = store.Id,
            ShippingAddress = await customerService.GetCustomerShippingAddressAsync(customer),
            Items = cart.Table.Where(item => item.CustomerId == customer.Id).ToList()
                .Select(item => new GetShippingOptionRequest.PackageItem(item, products.Table.First(p => p.Id == item.ProductId))).ToList(),
            CountryFrom = origin?.CountryId is int countryId ? await HttpContext.RequestServices.GetRequiredService<ICountryService>().GetCountryByIdAsync(countryId) : null,
            ZipPostalCodeFrom = origin?.ZipPostalCode,
            CityFrom = origin?.City,
            AddressFrom = origin?.Address1
        };
        var options = new List<ShippingOption>();
        var errors = new List<string>();
        // The one request is sent to each active method with every cart item, without the
        // filtering out of items that need no shipping that nopCommerce's shipping service does.
        foreach (var method in await ((ShippingPluginManager)pluginManager).LoadActivePluginsAsync())
        {
            var response = await method.GetShippingOptionsAsync(request);
            foreach (var option in response.ShippingOptions)
                option.ShippingRateComputationMethodSystemName = method.PluginDescriptor.SystemName;
            options.AddRange(response.ShippingOptions);
            errors.AddRange(response.Errors);
        }
        return (request, options, errors);
    }

    public async Task<IActionResult> ShippingMethod()
    {
        var (request, options, errors) = await GetOptionsAsync();
        var selected = await genericAttributeService.GetAttributeAsync<ShippingOption>(request.Customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, request.StoreId);
        ViewBag.Selected = selected?.Name;
        ViewBag.Errors = errors;
        var address = request.ShippingAddress;
        ViewBag.ShippingAddress = address == null ? null : $"{address.Address1}, {address.ZipPostalCode} {address.City}";
        return View(options);
    }

    [HttpPost]
    public async Task<IActionResult> SelectShippingOption(string shippingoption)
    {
        var (request, options, _) = await GetOptionsAsync();
        var parts = (shippingoption ?? string.Empty).Split("___");
        var option = options.FirstOrDefault(o => parts.Length == 2 && o.Name == parts[0] && o.ShippingRateComputationMethodSystemName == parts[1]);
        if (option == null)
            return Json(new { error = 1, message = "Choose a shipping option." });

        var stored = await genericAttributeService.GetAttributeAsync<ShippingOption>(request.Customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, request.StoreId);
        if (stored?.Name == option.Name && stored.ShippingRateComputationMethodSystemName == option.ShippingRateComputationMethodSystemName)
            return Json(new { success = true, redirect = Url.Action(nameof(Confirm)) });

        await genericAttributeService.SaveAttributeAsync(request.Customer, NopCustomerDefaults.SelectedShippingOptionAttribute, option, request.StoreId);
        return Json(new { success = true, selected = option.Name });
    }

    public async Task<IActionResult> Confirm()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        return View(await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id));
    }

    [HttpPost, ActionName("Confirm")]
    public async Task<IActionResult> PlaceOrder()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var option = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
        var items = cart.Table.Where(item => item.CustomerId == customer.Id).ToList();
        if (option == null || !items.Any())
            return RedirectToAction(nameof(ShippingMethod));

        var shippingAddress = await customerService.GetCustomerShippingAddressAsync(customer);
        // This step computes no subtotal, tax or order total, marks the order paid with a fixed
        // payment method and uses one copy of the shipping address as the billing address too,
        // unlike nopCommerce's order placement.
        var orderAddress = new Address
        {
            FirstName = shippingAddress.FirstName, LastName = shippingAddress.LastName, Email = shippingAddress.Email, Company = shippingAddress.Company,
            Address1 = shippingAddress.Address1, ZipPostalCode = shippingAddress.ZipPostalCode, City = shippingAddress.City,
            CountryId = shippingAddress.CountryId, PhoneNumber = shippingAddress.PhoneNumber
        };
        await addresses.InsertAsync(orderAddress);
        var order = new Order
        {
            StoreId = store.Id, CustomerId = customer.Id, BillingAddressId = orderAddress.Id, ShippingAddressId = orderAddress.Id,
            OrderStatus = OrderStatus.Pending, ShippingStatus = ShippingStatus.NotYetShipped, PaymentStatus = Nop.Core.Domain.Payments.PaymentStatus.Paid,
            PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerLanguageId = 1, ShippingMethod = option.Name,
            ShippingRateComputationMethodSystemName = option.ShippingRateComputationMethodSystemName, OrderShippingInclTax = option.Rate,
            CreatedOnUtc = DateTime.UtcNow
        };
        await orders.InsertAsync(order);
        order.CustomOrderNumber = order.Id.ToString();
        await orders.UpdateAsync(order);
        foreach (var item in items)
        {
            var product = products.Table.First(p => p.Id == item.ProductId);
            await orderItems.InsertAsync(new OrderItem
            {
                OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, UnitPriceExclTax = product.Price, ItemWeight = product.Weight
            });
        }
        await cart.DeleteAsync(items);
        await genericAttributeService.SaveAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, store.Id);
        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        return RedirectToAction("Details", "Order", new { id = order.Id });
    }
}

public class OrderController(IOrderService orderService, IShipmentService shipmentService, IShippingPluginManager pluginManager) : Controller
{
    public async Task<IActionResult> Details(int id)
    {
        // The order is shown to any visitor, unlike nopCommerce, which shows it only to the
        // customer who placed it.
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        var links = new List<(Shipment Shipment, string Url)>();
        foreach (var shipment in await shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            links.Add((shipment, await pluginManager.GetTrackingUrlAsync(order, shipment)));
        ViewBag.Shipments = links;
        return View(order);
    }
}

public static class ShipmentTracking
{
    /// <summary>The tracking page of the shipment from its order's shipping method's shipment tracker; null when there is none.</summary>
    public static async Task<string> GetTrackingUrlAsync(this IShippingPluginManager pluginManager, Order order, Shipment shipment)
    {
        var method = await pluginManager.LoadPluginBySystemNameAsync(order.ShippingRateComputationMethodSystemName);
        var tracker = method == null ? null : await method.GetShipmentTrackerAsync();
        return tracker == null || string.IsNullOrEmpty(shipment.TrackingNumber) ? null : await tracker.GetUrlAsync(shipment.TrackingNumber, shipment);
    }
}

/// <summary>Renders the widget zones: each active widget plug-in's view component for the zone.</summary>
public class WidgetViewComponent(IServiceProvider services, WidgetSettings widgetSettings) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var components = new List<Type>();
        foreach (var plugin in PluginLoader.Plugins.Where(p => widgetSettings.ActiveWidgetSystemNames.Contains(p.Descriptor.SystemName)))
            if (PluginLoader.Resolve(services, plugin) is IWidgetPlugin widget && (await widget.GetWidgetZonesAsync()).Contains(widgetZone))
                components.Add(widget.GetWidgetViewComponent(widgetZone));
        ViewBag.WidgetZone = widgetZone;
        ViewBag.AdditionalData = additionalData;
        return View("~/Views/Shared/Components/Widget/Default.cshtml", components);
    }
}

/// <summary>Shows and clears the notifications of the last requests (TempData in nopCommerce).</summary>
public class NotificationsViewComponent(INotificationService notificationService) : ViewComponent
{
    public IViewComponentResult Invoke()
    {
        // Messages sit in one list shared by all visitors and are cleared when any page renders
        // them, unlike nopCommerce's TempData, which is kept per user.
        var messages = ((Nop.Services.InMemory.InMemoryNotificationService)notificationService).Messages;
        var shown = messages.ToList();
        messages.Clear();
        return View("~/Views/Shared/Components/Notifications/Default.cshtml", shown);
    }
}
