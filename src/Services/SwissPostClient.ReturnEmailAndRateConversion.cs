/*
 * Lists language IDs, queues return-label emails with the label files attached, rounds Swiss Post
 * rates and sums the weight added by checkout attributes. SendReturnLabelEmailAsync resolves the
 * recipient, the sending account and the localized templates once. It then queues one email per
 * label file. GetRoundedRateAsync rounds to two decimals and then to five rappen when the setting
 * is on and the primary store currency is the Swiss one.
 */
using System.Net;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using System.Linq;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public partial class SwissPostClient : ISwissPostClient
{
    #region Utilities

    /// <summary>
    /// Get all language Ids
    /// </summary>
    /// <returns>Collection of language IDs</returns>
    public async Task<IList<int?>> GetAllLanguageIdsAsync()
	{
        //store the unspecified language Id first
        List<int?> result = [null];

		// Any failure loading languages is swallowed, leaving a list that holds only the null
		// entry.
		try
		{
            // Get all languages, including hidden ones
            var languages = await _languageService.GetAllLanguagesAsync(showHidden: true);
			result.AddRange(languages.Select(language => (int?)language.Id));
		}
		catch
		{
			// ignored
		}

		// The null entry always comes first, followed by every language ID including hidden ones.
		return result;
	}

    public async Task<string> SendReturnLabelEmailAsync(Order order, Address consumerAddress, IList<string> identCodes)
    {
        // The customer may be missing; the address is then the only source of email and name.
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

        // The customer email is used only when the address email is null; a non-null blank address
        // email leads to the exception below.
        var customerEmail = (consumerAddress?.Email ?? customer?.Email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(customerEmail))
            throw new NopException(@"The customer does not have an email address.");
        
        // Tries the configured return-label account, then the default account, then any account,
        // and throws when none exists.
        var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_swissPostShippingSettings.ReturnLabelEmailAccountId)
                           ?? await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                           ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault()
                           ?? throw new NopException(@"No email account could be loaded");

        var languageId = order.CustomerLanguageId;
        // Subject and body are localized for the order's language and used as format strings. The
        // subject's {0} is the order number; the body takes the encoded name, the order number and
        // the formatted consignment number.
        var subject = await _localizationService.GetResourceAsync(SwissPostShippingDefaults.ResourcePaths.ReturnLabelEmailSubject, languageId, logIfNotFound: false, defaultValue: "Plugins.Shipping.SwissPostShipping.Messages.ReturnLabel.Subject", returnEmptyIfNotFound: false);

        var bodyTemplate = await _localizationService.GetResourceAsync(SwissPostShippingDefaults.ResourcePaths.ReturnLabelEmailBody, languageId, logIfNotFound: false, defaultValue: "Plugins.Shipping.SwissPostShipping.Messages.ReturnLabel.Body", returnEmptyIfNotFound: false);

        // The address name is preferred; when it is blank and a customer exists, the customer's
        // full name is used.
        var customerName = $"{consumerAddress?.FirstName} {consumerAddress?.LastName}".Trim();
        if (customerName.Length == 0 && customer is not null)
            customerName = await _customerService.GetCustomerFullNameAsync(customer);

        // Each ident code may have several label files, and each file is queued as its own
        // high-priority email with that file attached.
        foreach (var identCode in identCodes)
        {
            foreach (var filePath in GetReturnLabelFilePath(identCode))
            {
                await _queuedEmailService.InsertQueuedEmailAsync(new QueuedEmail
                {
                    Priority = QueuedEmailPriority.High,
                    From = emailAccount.Email,
                    FromName = emailAccount.DisplayName,
                    To = customerEmail,
                    ToName = customerName,
					Subject = string.Format(subject, order.CustomOrderNumber),
                    Body = string.Format(bodyTemplate, WebUtility.HtmlEncode(customerName), order.CustomOrderNumber,SwissPostShippingDefaults.FormatConsignmentNumber(identCode)),
                    AttachmentFilePath = filePath,
                    AttachmentFileName = _fileProvider.GetFileName(filePath),
                    CreatedOnUtc = DateTime.UtcNow,
                    EmailAccountId = emailAccount.Id
                });
            }
        }

        // Returns the address the emails were sent to.
        return customerEmail;
    }

    /// <summary>
    /// Turns a Swiss Post rate (CHF) into the option's rate: the additional handling charge, the rounding and the
    /// conversion to the store currency.
    /// </summary>
    private async Task<decimal> ConvertFromSwissPostAsync(decimal rate)
        => await ConvertRateAsync(await GetRoundedRateAsync(AdditionalHandlingCharge(rate)));

    private async Task<decimal> GetRoundedRateAsync(decimal rate)
    {
        // Math.Round with decimals rounds midpoints to even, e.g. 1.005 becomes 1.00 and 1.015
        // becomes 1.02.
        rate = Math.Round(rate, 2);
        // Five-rappen rounding applies only when enabled and the primary store currency code
        // matches the Swiss code; otherwise the two-decimal value is returned.
        if (_swissPostShippingSettings.RoundToFiveRappen)
        {
            var currency = await GetPrimaryStoreCurrencyAsync();
            if (string.Equals(currency?.CurrencyCode, SwissPostShippingDefaults.SwissCurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                rate = SwissPostShippingDefaults.RoundToFiveRappen(rate);
            }
        }
        return rate;
    }

    /// <summary>
    /// Gets the estimated stickers weight.
    /// </summary>
    /// <param name="checkoutAttributesXml">The checkout attributes XML.</param>
    /// <returns>The estimated stickers weight.</returns>
    private async Task<decimal> GetEstimatedStickersWeightAsync(string? checkoutAttributesXml)
    {
        // Blank or null XML adds no weight.
        if (string.IsNullOrWhiteSpace(checkoutAttributesXml))
            return decimal.Zero;

        decimal weight = 0;
        // Collects every selected value of every parsed checkout attribute. The sum is in the
        // store's weight unit and is not converted here.
        var attributeValues = await _checkoutAttributeParser.ParseAttributeValues(checkoutAttributesXml)
            .SelectMany(x => x.Item2)
            .ToListAsync();

        foreach (var attributeValue in attributeValues)
        {
            weight += attributeValue.WeightAdjustment;
        }

        return weight;
    }

	#endregion
}
