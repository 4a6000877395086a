// Tries the library against a REST service, such as stubs/RestService:
//   dotnet run --project example/Skeleton.Mobile.Framework.Data.Rest.Example -- http://127.0.0.1:5080/ [token]
using Newtonsoft.Json;
using Skeleton.Mobile.Framework.Data.Models.Exceptions;
using Skeleton.Mobile.Framework.Data.Rest.Models;
using Skeleton.Mobile.Framework.Data.Rest.RestWebRepository;
using System.Net.Http.Headers;

// Runs the REST managers against one service in order: a raw GET, two POSTs, a PUT, a DELETE and a
// typed list GET, then two calls expected to end in a ValidationException. Any other exception
// ends the run with exit code 1.
var url = args[0];
// The optional second argument becomes a Bearer token; without it authorization is null.
var authorization = args.Length > 1 ? new AuthenticationHeaderValue("Bearer", args[1]) : null;

try
{
    // 1. RestManager, as its doc comment shows: the answer as it comes
    var restManager = new RestManager<object>(url, "", authorization);
    await restManager.SetTimeout(10);
    var stuffsObj = await restManager.SendGetRequest("stuffs", "?filter=ALL");
    // The raw answer is turned to text, read as a ValidatedResult envelope, and only its Data is
    // kept.
    var stuffsList = JsonConvert.DeserializeObject<ValidatedResult<List<Stuff>>>(stuffsObj.ToString()).Data;
    Console.WriteLine("GET stuffs: " + JsonConvert.SerializeObject(stuffsList));

    // 2. SkeletonRestManager: the envelope's Data, or its messages as a ValidationException
    var stuffManager = new SkeletonRestManager<Stuff>(url, "", authorization);
    var first = await stuffManager.SendPostRequest("stuffs", new Stuff { Name = "first" });
    var second = await stuffManager.SendPostRequest("stuffs", new Stuff { Name = "second" });
    Console.WriteLine("POST: " + JsonConvert.SerializeObject(new[] { first, second }));
    // The id comes from the first POST's answer, so the PUT targets the item just created.
    var renamed = await stuffManager.SendPutRequest("stuffs", new Stuff { Name = "renamed" }, "?id=" + first.Id);
    Console.WriteLine("PUT: " + JsonConvert.SerializeObject(renamed));
    var deleted = await stuffManager.SendDeleteRequest("stuffs", null, "?id=" + second.Id);
    Console.WriteLine("DELETE: " + JsonConvert.SerializeObject(deleted));
    // The type argument fixes the result type, so a list answer needs its own manager.
    var listManager = new SkeletonRestManager<List<Stuff>>(url, "", authorization);
    Console.WriteLine("GET stuffs: " + JsonConvert.SerializeObject(await listManager.SendGetRequest("stuffs", "?filter=ALL")));

    try
    {
        await stuffManager.SendPostRequest("stuffs", new Stuff { Name = "" });
    }
    catch (ValidationException ex)
    {
        Console.WriteLine("POST without Name: " + String.Join(", ", ex.ValidationMessages.Select(m => m.DisplayName)));
    }

    try
    {
        // Only a ValidationException is caught here; any other exception reaches the outer catch.
        await stuffManager.SendPutRequest("stuffs", new Stuff { Name = "lost" }, "?id=999");
    }
    catch (ValidationException ex)
    {
        Console.WriteLine("PUT unknown id: " + ex.Message);
    }
}
catch (Exception ex)
{
    Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
    return 1;
}

return 0;

class Stuff
{
    public int Id { get; set; }

    public string Name { get; set; }
}
