// Example host: the demo shop (stand-in data, not nopCommerce's): a store with a Swiss origin address, countries, CHF,
// kg/cm, an admin, a shopper with a Swiss shipping address, a second address in Germany and a cart, products with weights and
// sizes, an e-mail account.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace ExampleHost;

public static class DemoData
{
    public static async Task SeedAsync(IServiceProvider services)
    {
        T Repo<T>() => services.GetRequiredService<T>();
        var settings = Repo<ISettingService>();

        await Repo<IRepository<Language>>().InsertAsync(new Language { Name = "English", LanguageCulture = "en-US" });
        await Repo<IRepository<Country>>().InsertAsync(new List<Country>
        {
            new() { Name = "Switzerland", TwoLetterIsoCode = "CH", ThreeLetterIsoCode = "CHE", DisplayOrder = 1 },
            new() { Name = "Liechtenstein", TwoLetterIsoCode = "LI", ThreeLetterIsoCode = "LIE", DisplayOrder = 2 },
            new() { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", DisplayOrder = 3 },
            new() { Name = "France", TwoLetterIsoCode = "FR", ThreeLetterIsoCode = "FRA", DisplayOrder = 4 },
            new() { Name = "Austria", TwoLetterIsoCode = "AT", ThreeLetterIsoCode = "AUT", DisplayOrder = 5 },
            new() { Name = "Italy", TwoLetterIsoCode = "IT", ThreeLetterIsoCode = "ITA", DisplayOrder = 6 }
        });
        var countryId = (string code) => Repo<IRepository<Country>>().Table.Single(c => c.TwoLetterIsoCode == code).Id;

        var currencies = Repo<IRepository<Currency>>();
        await currencies.InsertAsync(new List<Currency>
        {
            new() { Name = "Swiss franc", CurrencyCode = "CHF", Rate = 1 },
            new() { Name = "Euro", CurrencyCode = "EUR", Rate = 1.07m }
        });
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currencies.Table.Single(c => c.CurrencyCode == "CHF").Id });

        var weights = Repo<IRepository<MeasureWeight>>();
        await weights.InsertAsync(new List<MeasureWeight>
        {
            new() { Name = "kilogram(s)", SystemKeyword = "kg", Ratio = 1 },
            new() { Name = "gram(s)", SystemKeyword = "grams", Ratio = 1000 },
            new() { Name = "lb(s)", SystemKeyword = "lb", Ratio = 2.20462m }
        });
        var dimensions = Repo<IRepository<MeasureDimension>>();
        await dimensions.InsertAsync(new List<MeasureDimension>
        {
            new() { Name = "centimeter(s)", SystemKeyword = "cm", Ratio = 1 },
            new() { Name = "meter(s)", SystemKeyword = "meters", Ratio = 0.01m }
        });
        await settings.SaveSettingAsync(new MeasureSettings
        {
            BaseWeightId = weights.Table.Single(w => w.SystemKeyword == "kg").Id,
            BaseDimensionId = dimensions.Table.Single(d => d.SystemKeyword == "cm").Id
        });

        var addresses = Repo<IRepository<Address>>();
        var origin = new Address { Company = "Demo Shop AG", FirstName = "Demo", LastName = "Shop", Address1 = "Bahnhofplatz 10", ZipPostalCode = "3011", City = "Bern", CountryId = countryId("CH"), Email = "shop@example.com", PhoneNumber = "+41311234567" };
        var shopperAddress = new Address { FirstName = "Anna", LastName = "Muster", Address1 = "Marktgasse 5", ZipPostalCode = "3011", City = "Bern", CountryId = countryId("CH"), Email = "shopper@example.com", PhoneNumber = "+41791234567" };
        var shopperAddressAbroad = new Address { FirstName = "Anna", LastName = "Muster", Address1 = "Friedrichstrasse 50", ZipPostalCode = "10117", City = "Berlin", CountryId = countryId("DE"), Email = "shopper@example.com", PhoneNumber = "+49301234567" };
        await addresses.InsertAsync(new List<Address> { origin, shopperAddress, shopperAddressAbroad });

        await Repo<IRepository<Store>>().InsertAsync(new Store { Name = "Demo Shop", CompanyName = "Demo Shop AG", Url = "http://127.0.0.1:5080/" });
        await Repo<IRepository<Warehouse>>().InsertAsync(new Warehouse { Name = "Bern", AddressId = origin.Id });
        var shippingSettings = await settings.LoadSettingAsync<ShippingSettings>();
        shippingSettings.ShippingOriginAddressId = origin.Id;
        await settings.SaveSettingAsync(shippingSettings);

        var customers = Repo<IRepository<Customer>>();
        // The IsAdmin flag on the customer stands in for nopCommerce, where a customer is an
        // administrator only through a mapping to the Administrators customer role.
        await customers.InsertAsync(new Customer { Email = "admin@example.com", Username = "admin", FirstName = "Admin", LastName = "Demo", IsAdmin = true });
        var shopper = new Customer { Email = "shopper@example.com", Username = "shopper", FirstName = "Anna", LastName = "Muster", Gender = "F", ShippingAddressId = shopperAddress.Id, BillingAddressId = shopperAddress.Id };
        await customers.InsertAsync(shopper);
        await Repo<IRepository<CustomerAddressMapping>>().InsertAsync(new List<CustomerAddressMapping>
        {
            new() { CustomerId = shopper.Id, AddressId = shopperAddress.Id },
            new() { CustomerId = shopper.Id, AddressId = shopperAddressAbroad.Id }
        });

        var products = Repo<IRepository<Product>>();
        await products.InsertAsync(new List<Product>
        {
            new() { Name = "Coffee beans 1 kg", Price = 24.50m, Weight = 1.0m, Length = 20, Width = 12, Height = 8 },
            new() { Name = "Tea set", Price = 79.00m, Weight = 2.5m, Length = 30, Width = 25, Height = 15 },
            new() { Name = "Garden bench", Price = 349.00m, Weight = 18m, Length = 120, Width = 50, Height = 40 }
        });
        var cart = Repo<IRepository<ShoppingCartItem>>();
        await cart.InsertAsync(new List<ShoppingCartItem>
        {
            new() { CustomerId = shopper.Id, StoreId = 1, ProductId = products.Table.First().Id, Quantity = 2, ShoppingCartType = ShoppingCartType.ShoppingCart },
            new() { CustomerId = shopper.Id, StoreId = 1, ProductId = products.Table.Skip(1).First().Id, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart }
        });

        var accounts = Repo<IRepository<EmailAccount>>();
        await accounts.InsertAsync(new EmailAccount { Email = "shop@example.com", DisplayName = "Demo Shop" });
        await settings.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = accounts.Table.First().Id });
    }
}

/// <summary>An address of a customer's address book (nopCommerce's customer-address mapping).</summary>
public class CustomerAddressMapping : Nop.Core.BaseEntity
{
    public int CustomerId { get; set; }
    public int AddressId { get; set; }
}
