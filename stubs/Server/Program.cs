// Stand-in for two servers the app talks to, played by one program on one port: the user's IPTV provider (an Xtream
// Codes server, Provider.cs) and the EvveTec server (EvveTecApi.cs). Data comes from catalogue.json; state is in memory.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:8123
using System.Text.Encodings.Web;
using System.Text.Json;
using EvveTec.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

var catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
Provider.Map(app, catalogue);
EvveTecApi.Map(app, catalogue);
app.MapFallback(() => Results.Json(new { error = "Not found." }, statusCode: 404));

app.Run();
