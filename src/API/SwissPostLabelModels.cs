/*
 * Define the JSON shapes of the label generation call. The request holds a customer, label layout
 * settings and one item with a recipient, attributes and optional notifications. The response
 * echoes the layout and adds one item with its ident code, a label list and messages. Properties
 * marked NullValueHandling.Ignore are left out of the JSON when null, while unmarked ones are
 * written as explicit nulls. SwissPostBarcodeClient serializes the request and maps the reply
 * after reading errors and warnings from the raw JSON itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

public class SwissPostLabelCustomer
{
    [JsonProperty("name1")]
    public string Name1 { get; set; }

    [JsonProperty("name2", NullValueHandling = NullValueHandling.Ignore)]
    public string Name2 { get; set; }

    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("zip")]
    public string Zip { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("domicilePostOffice", NullValueHandling = NullValueHandling.Ignore)]
    public string DomicilePostOffice { get; set; }
}

public class SwissPostLabelDefinition
{
    [JsonProperty("labelLayout")]
    public string LabelLayout { get; set; }

    [JsonProperty("printAddresses")]
    public string PrintAddresses { get; set; }

    [JsonProperty("imageFileType")]
    public string ImageFileType { get; set; }

    [JsonProperty("imageResolution")]
    public int ImageResolution { get; set; }

    [JsonProperty("printPreview")]
    public bool PrintPreview { get; set; }

    /// <summary>
    /// Nullable so the flag can be left out entirely, while both false and true are sent.
    /// </summary>
    [JsonProperty("colorPrintRequired", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ColorPrintRequired { get; set; }
}

public class SwissPostLabelRecipient
{
    [JsonProperty("name1")]
    public string Name1 { get; set; }

    [JsonProperty("name2", NullValueHandling = NullValueHandling.Ignore)]
    public string Name2 { get; set; }

    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("houseNo", NullValueHandling = NullValueHandling.Ignore)]
    public string HouseNo { get; set; }

    [JsonProperty("zip")]
    public string Zip { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("phone", NullValueHandling = NullValueHandling.Ignore)]
    public string Phone { get; set; }

    [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
    public string Email { get; set; }
}

public class SwissPostLabelAttributes
{
    /// <summary>
    /// A plain int, so an unset weight is sent as 0 rather than omitted.
    /// </summary>
    [JsonProperty("weight")]
    public int Weight { get; set; }

    [JsonProperty("freeText", NullValueHandling = NullValueHandling.Ignore)]
    public string FreeText { get; set; }

    /// <summary>
    /// Starts as an empty list, so an unset value is sent as [] rather than null, and assigning
    /// null sends an explicit null.
    /// </summary>
    [JsonProperty("przl")]
    public IList<string> Przl { get; set; } = new List<string>();
}

public class SwissPostLabelCommunication
{
    [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
    public string Email { get; set; }

    [JsonProperty("mobile", NullValueHandling = NullValueHandling.Ignore)]
    public string Mobile { get; set; }
}

public class SwissPostLabelNotification
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("service")]
    public string Service { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("communication")]
    public SwissPostLabelCommunication Communication { get; set; }
}

public class SwissPostLabelItem
{
    [JsonProperty("itemID")]
    public string ItemId { get; set; }

    [JsonProperty("recipient")]
    public SwissPostLabelRecipient Recipient { get; set; }

    [JsonProperty("attributes")]
    public SwissPostLabelAttributes Attributes { get; set; }

    /// <summary>
    /// A list even though the JSON name is singular, and null omits the property.
    /// </summary>
    [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
    public IList<SwissPostLabelNotification> Notification { get; set; }
}

public class SwissPostGenerateLabelRequest
{
    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("frankingLicense")]
    public string FrankingLicense { get; set; }

    [JsonProperty("ppFranking")]
    public bool PpFranking { get; set; }

    [JsonProperty("customer")]
    public SwissPostLabelCustomer Customer { get; set; }

    [JsonProperty("customerSystem", NullValueHandling = NullValueHandling.Ignore)]
    public string CustomerSystem { get; set; }

    [JsonProperty("labelDefinition")]
    public SwissPostLabelDefinition LabelDefinition { get; set; }

    [JsonProperty("item")]
    public SwissPostLabelItem Item { get; set; }
}

/// <summary>
/// One error or warning entry, used both at the root and inside the item of the label response.
/// </summary>
public class SwissPostMessage
{
    /// <summary>
    /// Held as a raw JToken so that a numeric code and a string code both map.
    /// </summary>
    [JsonProperty("code")]
    public JToken Code { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// Combines code and text: the message is preferred, the description is the fallback, and the
    /// code leads when present. Example: code 4711 with message " Bad zip " gives "4711 Bad zip",
    /// and no code with only the description "x" gives "x". With no text at all it returns the code
    /// alone, which is empty when the code is missing or JSON null.
    /// </summary>
    public string GetText()
    {
        var code = Code is null || Code.Type == JTokenType.Null ? string.Empty : Code.ToString();
        var text = string.IsNullOrWhiteSpace(Message) ? Description : Message;

        if (string.IsNullOrWhiteSpace(text))
            return code;

        return string.IsNullOrWhiteSpace(code) ? text.Trim() : $"{code} {text.Trim()}";
    }
}

public class SwissPostLabelResponseItem
{
    [JsonProperty("itemID")]
    public string ItemId { get; set; }

    [JsonProperty("identCode")]
    public string IdentCode { get; set; }

    [JsonProperty("label")]
    public IList<string> Label { get; set; }

    [JsonProperty("errors")]
    public IList<SwissPostMessage> Errors { get; set; }

    [JsonProperty("warnings")]
    public IList<SwissPostMessage> Warnings { get; set; }
}

/// <summary>
/// The typed view the client returns; its Errors and Warnings are filled by the same mapping but
/// have already been checked from the raw JSON.
/// </summary>
public class SwissPostGenerateLabelResponse
{
    [JsonProperty("labelDefinition")]
    public SwissPostLabelDefinition LabelDefinition { get; set; }

    [JsonProperty("item")]
    public SwissPostLabelResponseItem Item { get; set; }

    [JsonProperty("errors")]
    public IList<SwissPostMessage> Errors { get; set; }

    [JsonProperty("warnings")]
    public IList<SwissPostMessage> Warnings { get; set; }
}
