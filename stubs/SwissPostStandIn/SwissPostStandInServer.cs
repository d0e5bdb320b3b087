// Stand-in for the Swiss Post web APIs the plug-in calls (the real ones can't be reached from here): OAuth client-credentials
// token, barcode label generation, pickup-point search and pickup-user registration. It answers on 127.0.0.1 and does the
// work from each request: it checks the client and the request, makes ident codes and label files from the request's data,
// and searches its data file of pickup points by distance. It matches the URLs by path suffix, as the plug-in joins them.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SwissPostStandIn;

public static class SwissPostStandInServer
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settingsFile = new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource
            { Path = Path.Combine(AppContext.BaseDirectory, "standin-settings.json"), Optional = true };
        settingsFile.ResolveFileProvider();
        builder.Configuration.Sources.Insert(0, settingsFile);
        configure?.Invoke(builder);
        var app = builder.Build();
        var api = new SwissPostApi(app.Configuration.GetSection("SwissPost"), Path.Combine(AppContext.BaseDirectory, "pickup-points.json"));
        app.MapPost("{**path}", api.HandlePostAsync);
        app.MapGet("{**path}", api.HandleGetAsync);
        return app;
    }
}

internal class SwissPostApi
{
    private static readonly string[] BaseProducts = ["ECO", "PRI"];
    private static readonly string[] Services = ["GAS", "BULKY", "SIGNATURE", "SATURDAY", "ASSURANCE", "FRAGILE", "HANDLING INSTRUCTIONS", "DROP",
        "WEATHER-PROOF", "GARAGE", "NEIGHBOUR", "OTHER LOCATION"];

    private readonly IConfiguration _settings;
    private readonly JsonNode _data;
    private readonly ConcurrentDictionary<string, (string[] Scopes, DateTime Expires)> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _users = new();
    private long _counter = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 100_000_000; // ident codes stay unique across restarts

    public SwissPostApi(IConfiguration settings, string dataFile)
    {
        _settings = settings;
        _data = JsonNode.Parse(File.ReadAllText(dataFile));
    }

    public async Task<IResult> HandlePostAsync(HttpContext context, string path)
    {
        path = "/" + (path ?? string.Empty);
        if (path.EndsWith("/token", StringComparison.OrdinalIgnoreCase))
            return await TokenAsync(context.Request);
        if (path.EndsWith("/GenerateAddressLabel", StringComparison.OrdinalIgnoreCase))
            return Authorized(context.Request, "PCC_STD_SEND_CMP_V2") ?? GenerateLabel(await ReadJsonAsync(context.Request));
        if (path.EndsWith("api/pickandpost/user", StringComparison.OrdinalIgnoreCase))
            return Authorized(context.Request, "PICKPOST_PLUGIN") ?? RegisterUser(await ReadJsonAsync(context.Request));
        return Results.NotFound();
    }

    public async Task<IResult> HandleGetAsync(HttpContext context, string path)
    {
        if (!(path ?? string.Empty).EndsWith("GetPickPostPointsWithinRadius", StringComparison.OrdinalIgnoreCase))
            return Results.NotFound();
        var denied = Authorized(context.Request, "PICKPOST_PLUGIN");
        if (denied != null)
            return denied;

        var body = await ReadJsonAsync(context.Request);
        var query = context.Request.Query;
        var zip = (string)body?["address"]?["zip"]?["zip"] ?? query["Address.Zip.Zip"];
        var city = (string)body?["address"]?["zip"]?["city"] ?? query["Address.Zip.City"];
        var service = (string)body?["service"] ?? query["Service"];
        return SearchPoints(zip, city, service);
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
            return TokenError("invalid_request", "The token request must be a form.");
        var form = await request.ReadFormAsync();
        if (form["grant_type"] != "client_credentials")
            return TokenError("unsupported_grant_type", "Only client_credentials is supported.");
        if (form["client_id"] != _settings["ClientId"] || form["client_secret"] != _settings["ClientSecret"])
            return TokenError("invalid_client", "Client authentication failed.");

        var allowed = _settings.GetSection("Scopes").Get<string[]>() ?? [];
        var scopes = form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var unknown = scopes.Where(scope => !allowed.Contains(scope)).ToList();
        if (unknown.Any())
            return TokenError("invalid_scope", $"Scope(s) not granted to this client: {string.Join(", ", unknown)}.");

        var lifetime = int.TryParse(_settings["TokenLifetimeSeconds"], out var seconds) ? seconds : 3600;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (scopes, DateTime.UtcNow.AddSeconds(lifetime));
        return Results.Json(new JsonObject
        {
            ["access_token"] = token,
            ["token_type"] = "Bearer",
            ["expires_in"] = lifetime,
            ["scope"] = string.Join(' ', scopes)
        });
    }

    private static IResult TokenError(string error, string description)
        => Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 401);

    private IResult Authorized(HttpRequest request, string scope)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (token == null || !_tokens.TryGetValue(token, out var grant) || grant.Expires < DateTime.UtcNow)
            return Error(401, "E0401", "The access token is missing, unknown or expired.");
        return grant.Scopes.Contains(scope) ? null : Error(403, "E0403", $"The access token lacks the scope {scope}.");
    }

    private static IResult Error(int status, string code, string message)
        => Results.Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }) }, statusCode: status);

    private static async Task<JsonNode> ReadJsonAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private IResult GenerateLabel(JsonNode request)
    {
        var errors = new List<(string Code, string Message)>();
        var licence = (string)request?["frankingLicense"];
        var przl = request?["item"]?["attributes"]?["przl"]?.AsArray().Select(code => ((string)code ?? string.Empty).Trim().ToUpperInvariant()).ToList() ?? [];
        var isReturn = przl.Contains("GAS");
        var licences = _settings.GetSection(isReturn ? "GasFrankingLicenses" : "FrankingLicenses").Get<string[]>() ?? [];
        if (string.IsNullOrWhiteSpace(licence) || !licences.Contains(licence.Trim()))
            errors.Add(("E2012", $"The franking licence '{licence}' is not valid for this client{(isReturn ? " (GAS)" : string.Empty)}."));

        var recipient = request?["item"]?["recipient"];
        foreach (var field in new[] { "name1", "street", "zip", "city" })
            if (string.IsNullOrWhiteSpace((string)recipient?[field]))
                errors.Add(("E2001", $"The recipient's {field} is missing."));
        if (string.IsNullOrWhiteSpace((string)request?["customer"]?["name1"]) || string.IsNullOrWhiteSpace((string)request?["customer"]?["zip"]))
            errors.Add(("E2002", "The sender (customer) name and zip are required."));
        if (request?["customer"]?["country"] is JsonNode senderCountry && ((string)senderCountry).Length != 2)
            errors.Add(("E2006", $"The sender's country '{senderCountry}' is not an ISO alpha-2 code."));
        foreach (var notification in request?["item"]?["notification"]?.AsArray() ?? [])
            if (string.IsNullOrWhiteSpace((string)notification?["communication"]?[(string)notification?["type"] == "SMS" ? "mobile" : "email"]))
                errors.Add(("E2007", $"The {notification?["type"]} notification has no {((string)notification?["type"] == "SMS" ? "mobile number" : "e-mail address")}."));

        var weight = (int?)request?["item"]?["attributes"]?["weight"] ?? 0;
        if (weight <= 0 || weight > 30000)
            errors.Add(("E2003", $"The weight {weight} g is out of range (1 - 30000 g)."));
        if (przl.Count(BaseProducts.Contains) != 1)
            errors.Add(("E2004", $"The PRZL codes must hold exactly one base product ({string.Join("/", BaseProducts)}): {string.Join(",", przl)}."));
        foreach (var code in przl.Where(code => !BaseProducts.Contains(code) && !Services.Contains(code)))
            errors.Add(("E2005", $"Unknown PRZL code '{code}'."));

        if (errors.Any())
            return Results.Json(new JsonObject
            {
                ["errors"] = new JsonArray(errors.Select(error => (JsonNode)new JsonObject { ["code"] = error.Code, ["message"] = error.Message }).ToArray())
            }, statusCode: 400);

        var country = ((string)recipient["country"] ?? "CH").ToUpperInvariant();
        var number = Interlocked.Increment(ref _counter);
        var identCode = country is "CH" or "LI"
            ? $"99{licence.Trim().PadLeft(8, '0')[..8]}{number:D10}"
            : $"RR{number % 1000000000:D9}CH";

        var definition = request["labelDefinition"];
        var format = ((string)definition?["imageFileType"] ?? "PDF").ToUpperInvariant();
        var lines = new List<string>
        {
            $"Swiss Post {(isReturn ? "return label" : "label")} {identCode}",
            $"From: {request["customer"]["name1"]}, {request["customer"]["street"]}, {request["customer"]["zip"]} {request["customer"]["city"]}",
            $"To: {recipient["name1"]} {recipient["name2"]}, {recipient["street"]} {recipient["houseNo"]}, {recipient["zip"]} {recipient["city"]}, {country}",
            $"Services: {string.Join(", ", przl)}   Weight: {weight} g",
            $"Reference: {request["item"]["attributes"]["freeText"]}   Layout: {definition?["labelLayout"]}"
        };
        if ((bool?)definition?["printPreview"] == true)
            lines.Add("SPECIMEN - print preview, not valid for shipping");

        var label = format switch
        {
            "ZPL2" => Encoding.ASCII.GetBytes(Zpl(lines, identCode)),
            "PNG" => Png(identCode),
            _ => Pdf(lines)
        };

        return Results.Json(new JsonObject
        {
            ["labelDefinition"] = definition?.DeepClone(),
            ["item"] = new JsonObject
            {
                ["itemID"] = (string)request["item"]["itemID"],
                ["identCode"] = identCode,
                ["label"] = new JsonArray(Convert.ToBase64String(label)),
                ["warnings"] = new JsonArray()
            }
        });
    }

    private IResult RegisterUser(JsonNode request)
    {
        var errors = new List<string>();
        var details = request?["userDetails"];
        var zip = request?["address"]?["zip"];
        var email = (string)request?["notification"]?["email"];
        if (string.IsNullOrWhiteSpace((string)details?["firstName"]) || string.IsNullOrWhiteSpace((string)details?["lastName"]))
            errors.Add("The user's first and last name are required.");
        if (string.IsNullOrWhiteSpace((string)zip?["zip"]) || string.IsNullOrWhiteSpace((string)zip?["city"]))
            errors.Add("The user's zip and city are required.");
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            errors.Add("A valid e-mail address is required for the notification.");
        var service = (string)request?["service"];
        if (service is not ("PICKPOST" or "MYPOST24"))
            errors.Add($"Unknown service '{service}'.");
        if (errors.Any())
            return Results.Json(new JsonObject
            {
                ["errors"] = new JsonArray(errors.Select(error => (JsonNode)new JsonObject { ["code"] = "E3001", ["message"] = error }).ToArray())
            }, statusCode: 400);

        var key = $"{service}|{email.Trim().ToLowerInvariant()}";
        var known = _users.ContainsKey(key);
        var id = _users.GetOrAdd(key, _ => $"{(service == "MYPOST24" ? "M24" : "PP")}{Interlocked.Increment(ref _counter):D8}");
        return Results.Json(new JsonObject { ["id"] = id, ["verified"] = known ? "true" : "false" });
    }

    private IResult SearchPoints(string zip, string city, string service)
    {
        var places = _data["places"]!.AsArray();
        var place = places.FirstOrDefault(p => (string)p["zip"] == zip?.Trim())
            ?? places.FirstOrDefault(p => string.Equals((string)p["city"], city?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? places.Where(p => ((string)p["zip"])[..1] == (zip ?? " ").Trim().PadRight(1)[..1]).FirstOrDefault();
        if (place == null)
            return Results.Json(new JsonObject { ["points"] = new JsonArray() });

        var today = DateTime.UtcNow.Date;
        var points = _data["points"]!.AsArray()
            .Where(p => string.IsNullOrWhiteSpace(service) || string.Equals((string)p["service"], service, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => Distance((double)place["lat"], (double)place["lon"], (double)p["lat"], (double)p["lon"]))
            .Select(p =>
            {
                var open = ((string)p["open"]).Split('-');
                var calendar = new JsonObject();
                for (var day = 0; day < 7; day++)
                    calendar[today.AddDays(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = new JsonObject
                    {
                        ["openingIntervals"] = new JsonArray(new JsonObject { ["from"] = open[0], ["to"] = open[1] })
                    };
                return (JsonNode)new JsonObject
                {
                    ["ppNumber"] = (string)p["ppNumber"],
                    ["service"] = (string)p["service"],
                    ["name"] = (string)p["name"],
                    ["hint"] = (string)p["hint"],
                    ["address"] = new JsonObject { ["street"] = (string)p["street"], ["zip"] = (string)p["zip"], ["city"] = (string)p["city"] },
                    ["geographicPosition"] = new JsonObject
                    {
                        ["latitude"] = ((double)p["lat"]).ToString(CultureInfo.InvariantCulture),
                        ["longitude"] = ((double)p["lon"]).ToString(CultureInfo.InvariantCulture)
                    },
                    ["calendar"] = calendar
                };
            })
            .ToArray();
        return Results.Json(new JsonObject { ["points"] = new JsonArray(points) });
    }

    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>A one-page PDF (A6) with the label's text lines.</summary>
    private static byte[] Pdf(IList<string> lines)
    {
        // Characters outside ASCII, such as umlauts in names, print as '?' on this label. The page
        // holds only text lines and no barcode, unlike the labels the Swiss Post service returns,
        // which print the ident code as a barcode.
        static string Escape(string text) => new string(text.Select(c => c < 128 ? c : '?').ToArray())
            .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var content = new StringBuilder("BT /F1 9 Tf 12 270 Td 12 TL\n");
        foreach (var line in lines)
            content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
        content.Append("ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 298 420] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static string Zpl(IList<string> lines, string identCode)
    {
        var zpl = new StringBuilder("^XA\n");
        for (var i = 0; i < lines.Count; i++)
            zpl.Append($"^FO20,{20 + i * 30}^A0N,24,24^FD{lines[i]}^FS\n");
        zpl.Append($"^FO20,{40 + lines.Count * 30}^BCN,100,Y,N,N^FD{identCode}^FS\n^XZ\n");
        return zpl.ToString();
    }

    /// <summary>A grey-scale PNG whose bars encode the ident code's digits.</summary>
    private static byte[] Png(string identCode)
    {
        const int height = 60;
        // Each character of the ident code becomes a bar 2 to 5 pixels wide: black for an even
        // character code and white for an odd one. For example, '9' (57) gives a white bar 3 wide
        // and '2' (50) a black bar 4 wide. This follows no barcode symbology, so unlike the
        // barcode on Swiss Post's label images, it cannot be scanned.
        var columns = identCode.SelectMany(c => Enumerable.Repeat((byte)((c % 2 == 0) ? 0 : 255), 2 + c % 4)).ToArray();
        var width = columns.Length;
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            raw.Write(columns);
        }
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            zlib.Write(raw.ToArray());

        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            png.Write(BigEndian(data.Length));
            png.Write(typeBytes);
            png.Write(data);
            png.Write(BigEndian((int)Crc32(typeBytes.Concat(data).ToArray())));
        }
        Chunk("IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 0, 0, 0, 0]);
        Chunk("IDAT", compressed.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
