// Stand-in for the CGSS government service, which can't be had here. It listens on 127.0.0.1 and
// accepts one account and password, all from its command line, and answers what CGSSProtocol asks:
//   GET  /auth?account=..&password=..              a new access token
//   POST /upload?access_token=..&upload_id=..       checks the Import document and keeps the outcome
//   GET  /uploadstatus?access_token=..&upload_id=.. the outcome of that upload
// usage: CGSSService <port> <account> <password>
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: CGSSService <port> <account> <password>");
    return 2;
}
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var tokens = new ConcurrentDictionary<string, bool>();
var uploads = new ConcurrentDictionary<string, List<Failure>>();
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{args[0]}");
builder.Logging.ClearProviders();
var app = builder.Build();

IResult Reply(object body) => Results.Text(JsonSerializer.Serialize(body, json), "application/json");

app.MapGet("/auth", (string account, string password) =>
{
    if (account != args[1] || password != args[2])
        return Reply(new { Status = "1", Message = "Invalid account or password" });
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Reply(new { Status = "0", AccessToken = token });
});

app.MapPost("/upload", async (HttpRequest request, string access_token, string upload_id) =>
{
    if (access_token == null || !tokens.ContainsKey(access_token))
        return Reply(new { Status = "2", Message = "Invalid access token" });
    XDocument doc;
    try
    {
        doc = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
    }
    catch (XmlException ex)
    {
        return Reply(new { Status = "3", Message = "The XML is not well formed: " + ex.Message });
    }
    var failures = new List<Failure>();
    foreach (var a in doc.Root?.Elements("Application") ?? [])
    {
        string id = (string)a.Attribute("CustomID");
        var missing = new (string name, string value)[]
        {
            ("CustomID", id), ("ApplyDate", (string)a.Element("ApplyDate")),
            ("Fund Name", (string)a.Element("Fund")?.Attribute("Name")), ("Fund Year", (string)a.Element("Fund")?.Attribute("Year")),
            ("Fund Category", (string)a.Element("Fund")?.Attribute("Category")),
            ("Organization Name", (string)a.Element("Organization")?.Attribute("Name")), ("Organization ID", (string)a.Element("Organization")?.Element("ID")),
            ("Subject", (string)a.Element("Subject")), ("StartDate", (string)a.Element("StartDate")), ("EndDate", (string)a.Element("EndDate")),
            ("Budget", (string)a.Element("Budget")?.Attribute("Applied")),
        }.Where(f => string.IsNullOrWhiteSpace(f.value)).Select(f => f.name);
        failures.AddRange(missing.Select(name => new Failure(id, "Required", $"{name} can not be empty.")));
    }
    foreach (var c in doc.Root?.Elements("Cancellation") ?? [])
        foreach (var name in new[] { "CustomID", "Function", "Description" }.Where(n => string.IsNullOrWhiteSpace((string)c.Attribute(n))))
            failures.Add(new Failure((string)c.Attribute("CustomID"), "Required", $"Cancellation {name} can not be empty."));
    uploads[upload_id ?? ""] = failures;
    return Reply(new { Status = "0", UploadID = upload_id });
});

app.MapGet("/uploadstatus", (string access_token, string upload_id) =>
{
    if (access_token == null || !tokens.ContainsKey(access_token))
        return Reply(new { Status = "2", Message = "Invalid access token" });
    if (upload_id == null || !uploads.TryGetValue(upload_id, out var failures))
        return Reply(new { Status = "4", Message = "Unknown upload ID" });
    if (failures.Count == 0)
        return Reply(new { Status = 0, IsCompleted = true, Failures = new[] { "" } });
    return Reply(new { Status = 11, IsCompleted = true, Failures = new[] { JsonSerializer.Serialize(failures, json) } });
});

Console.WriteLine($"CGSS service stand-in listening on 127.0.0.1:{args[0]}");
app.Run();
return 0;

record Failure(string CustomID, string Error, string Description);
