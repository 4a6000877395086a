// Stands in for an app's REST backend: keeps stuffs in memory and answers every
// call in the framework's ValidatedResult envelope. Start it with
// --urls http://127.0.0.1:5080 and, to ask for a token, --token T.
using System.Collections.Concurrent;

// Keeps stuffs in memory and answers each call with status 200 and an envelope: Data on success,
// otherwise IsSuccess false with Message or ValidationMessages. A configured token makes other
// requests get 401.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var token = app.Configuration["token"];
var stuffs = new ConcurrentDictionary<int, Stuff>();
var lastId = 0;

app.Use(async (context, next) =>
{
    if (!String.IsNullOrEmpty(token) && context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/stuffs", (string filter) =>
    Success(stuffs.Values.Where(s => filter == "ALL" || s.Name.Contains(filter)).OrderBy(s => s.Id).ToList()));

app.MapPost("/stuffs", (Stuff stuff) =>
{
    if (String.IsNullOrEmpty(stuff.Name))
        return Invalid("Name is required");

    var created = new Stuff { Id = Interlocked.Increment(ref lastId), Name = stuff.Name };
    stuffs[created.Id] = created;
    return Success(created);
});

app.MapPut("/stuffs", (int id, Stuff stuff) =>
{
    if (!stuffs.TryGetValue(id, out var found))
        return NotFound(id);

    found.Name = stuff.Name;
    return Success(found);
});

app.MapDelete("/stuffs", (int id) =>
    stuffs.TryRemove(id, out var removed) ? Success(removed) : NotFound(id));

app.Run();

static IResult Success(object data) => Results.Ok(new { IsSuccess = true, Message = "", Data = data });

static IResult NotFound(int id) => Results.Ok(new { IsSuccess = false, Message = $"Stuff {id} not found" });

static IResult Invalid(string message) =>
    Results.Ok(new { IsSuccess = false, Message = "", ValidationMessages = new[] { new { DisplayName = message } } });

class Stuff
{
    public int Id { get; set; }

    public string Name { get; set; } = "";
}
