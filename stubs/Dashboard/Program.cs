// Stand-in for the dashboards' callback receivers, outside servers that cannot be had here:
// for a POST to any path it prints the path and the JSON body on one line and answers 200.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/{**path}", (HttpRequest request, JsonElement body) =>
{
    Console.WriteLine($"{request.Path} {body.GetRawText()}");
    return Results.Ok();
});

app.Run();
