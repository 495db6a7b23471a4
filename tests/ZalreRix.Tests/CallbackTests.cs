/*
 * Runs the real application in-process and checks what it forwards to dashboards and what it
 * writes to the callback log. In-memory configuration defines the dashboards, and every
 * HttpClient's primary handler is swapped for a recorder, so each outbound post is queued instead
 * of sent. Tests post a fixed callback body to one of two routes and pick recorded posts by URL
 * and msisdn. They also count matching lines in the day's callback log before and after a request.
 * The fixture, its queue and the log file are shared across tests and outlast them, so each
 * posting test uses its own msisdn and compares log counts as differences.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalreRix.Controllers;
using ZalreRix.Options;
using Xunit;

namespace ZalreRix.Tests;

// Runs the real program; what it posts to dashboards is caught by RecordingHandler.
public class CallbackFactory : WebApplicationFactory<NotificationController>
{
    public const string PlainUrl = "http://dashboards.test/plain";
    public const string LegacyUrl = "http://dashboards.test/legacy";
    public const string OffUrl = "http://dashboards.test/off";
    public const string PlainId = "0b6f1c7e-2d1a-4c55-9a43-6f1e9d3b2a10";
    public const string LegacyId = "5c2e8a91-7f34-4b0d-8e6a-3d9c1b7f4e22";

    /// <summary>
    /// Entries are only enqueued, never removed, so posts from every test in the class pile up here
    /// and must be filtered by URL and msisdn.
    /// </summary>
    public ConcurrentQueue<(string Url, JsonElement Body)> Sent { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The Swagger test expects the document to be served, which its name ties to the
        // Development environment.
        builder.UseEnvironment("Development");
        // There are five dashboards: two that succeed, with different service ids, the legacy one
        // using the legacy date format; one disabled; one whose URL the recorder answers with 500;
        // and one whose ServiceId is not a GUID.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DashboardSettings:Dashboards:TestPlain:ApiUrl"] = PlainUrl,
            ["DashboardSettings:Dashboards:TestPlain:ServiceId"] = PlainId,
            ["DashboardSettings:Dashboards:TestLegacy:ApiUrl"] = LegacyUrl,
            ["DashboardSettings:Dashboards:TestLegacy:ServiceId"] = LegacyId,
            ["DashboardSettings:Dashboards:TestLegacy:UseLegacyDateFormat"] = "true",
            ["DashboardSettings:Dashboards:TestOff:ApiUrl"] = OffUrl,
            ["DashboardSettings:Dashboards:TestOff:ServiceId"] = PlainId,
            ["DashboardSettings:Dashboards:TestOff:Enabled"] = "false",
            ["DashboardSettings:Dashboards:TestFailing:ApiUrl"] = "http://dashboards.test/failing",
            ["DashboardSettings:Dashboards:TestFailing:ServiceId"] = PlainId,
            ["DashboardSettings:Dashboards:TestBadId:ApiUrl"] = "http://dashboards.test/bad-id",
            ["DashboardSettings:Dashboards:TestBadId:ServiceId"] = "not-a-guid",
        }));
        // ConfigureHttpClientDefaults applies to every client built by IHttpClientFactory, so
        // whichever client the app uses to post ends at the recorder.
        builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(client =>
            client.ConfigurePrimaryHttpMessageHandler(() => new RecordingHandler(Sent))));
    }

    private class RecordingHandler(ConcurrentQueue<(string, JsonElement)> sent) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Clone is needed because the parsed document is disposed when the method returns, and
            // its elements would be unusable afterwards.
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            sent.Enqueue((request.RequestUri!.ToString(), body.RootElement.Clone()));
            // Only the /failing path gets a 500, so TestFailing's post is recorded but then fails.
            return new HttpResponseMessage(request.RequestUri.AbsolutePath == "/failing" ? HttpStatusCode.InternalServerError : HttpStatusCode.OK);
        }
    }
}

public class CallbackTests(CallbackFactory factory) : IClassFixture<CallbackFactory>
{
    /// <summary>
    /// The $$ raw string keeps single braces literal. The sub_date and expire_date values use a
    /// space-separated date-time form, while retry_date uses a different form, which the date test
    /// relies on.
    /// </summary>
    private static string Callback(string msisdn) =>
        $$"""{"msisdn":"{{msisdn}}","service_code":"SVC1","status":"ACTIVE","sub_date":"2026-12-13 08:05:09","expire_date":"2027-01-13 23:59:01","amount":"250","retry_date":"14/12/2026"}""";

    private static Task<HttpResponseMessage> Post(HttpClient client, string route, string msisdn) =>
        client.PostAsync(route, new StringContent(Callback(msisdn), Encoding.UTF8, "application/json"));

    /// <summary>
    /// Filtering on both URL and msisdn isolates one test's posts from everything other tests left
    /// in the shared queue.
    /// </summary>
    private JsonElement[] SentTo(string url, string msisdn) =>
        factory.Sent.Where(s => s.Url == url && s.Body.GetProperty("msisdn").GetString() == msisdn).Select(s => s.Body).ToArray();

    /// <summary>
    /// Assert.Single also proves that each dashboard got exactly one post for this msisdn.
    /// </summary>
    private void AssertForwardedWithOwnServiceIds(string msisdn)
    {
        Assert.Equal(CallbackFactory.PlainId, Assert.Single(SentTo(CallbackFactory.PlainUrl, msisdn)).GetProperty("serviceId").GetString());
        Assert.Equal(CallbackFactory.LegacyId, Assert.Single(SentTo(CallbackFactory.LegacyUrl, msisdn)).GetProperty("serviceId").GetString());
    }

    private static List<string> CallbackLog()
    {
        // The file is named for today's local date and resolved against the working directory; if
        // it does not exist yet, the result is no lines.
        var path = Path.Combine("logs", "callbacks", $"callback-{DateTime.Now:yyyyMMdd}.log");
        if (!File.Exists(path)) return [];
        // FileShare.ReadWrite lets the file open while the app's logger still holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// A line counts only if it contains every fragment, such as all three parts of the
    /// failing-dashboard warning.
    /// </summary>
    private static int CallbackLogLines(params string[] parts) => CallbackLog().Count(line => parts.All(line.Contains));

    [Fact]
    public async Task Notification_ForwardsToEachEnabledDashboardAndAnswersSuccess()
    {
        var response = await Post(factory.CreateClient(), "/api/Notification", "100");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The comparison is on the exact text, so property order, casing and spacing all matter.
        Assert.Equal("""{"responseMessage":"successful","responseStatus":true,"responseCode":200}""", await response.Content.ReadAsStringAsync());
        AssertForwardedWithOwnServiceIds("100");
    }

    [Fact]
    public async Task Notifaction_ForwardsTheSameWayAndAnswersEmpty()
    {
        var response = await Post(factory.CreateClient(), "/api/Notifaction", "200");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Empty(await response.Content.ReadAsStringAsync());
        AssertForwardedWithOwnServiceIds("200");
    }

    [Fact]
    public async Task CallbackLog_HoldsTheRawBodyTagged()
    {
        var msisdn = Guid.NewGuid().ToString("N"); // the log file outlives a test run
        await Post(factory.CreateClient(), "/api/Notification", msisdn);

        // Each log line is parsed as a JSON object; Body must equal the request text character for
        // character.
        Assert.Contains(CallbackLog().Select(line => JsonDocument.Parse(line).RootElement), entry =>
            entry.TryGetProperty("Tag", out var tag) && tag.GetString() == "renravelNotifi"
            && entry.GetProperty("Body").GetString() == Callback(msisdn));
    }

    [Fact]
    public async Task Swagger_ListsBothRoutesInDevelopment()
    {
        var json = await factory.CreateClient().GetStringAsync("/swagger/v1/swagger.json");

        var paths = JsonDocument.Parse(json).RootElement.GetProperty("paths");
        Assert.True(paths.TryGetProperty("/api/Notification", out _));
        Assert.True(paths.TryGetProperty("/api/Notifaction", out _));
    }

    [Fact]
    public async Task Dates_AreLegacyOnlyForLegacyDashboards_AndOtherFormsStayUntouched()
    {
        await Post(factory.CreateClient(), "/api/Notification", "400");

        var legacy = Assert.Single(SentTo(CallbackFactory.LegacyUrl, "400"));
        // A worked example: "08:05:09" becomes "08:05.09.0", with the colon before the seconds
        // turned into a dot and ".0" appended. retry_date, which is not in that form, passes
        // through unchanged.
        Assert.Equal("2026-12-13 08:05.09.0", legacy.GetProperty("sub_date").GetString());
        Assert.Equal("2027-01-13 23:59.01.0", legacy.GetProperty("expire_date").GetString());
        Assert.Equal("14/12/2026", legacy.GetProperty("retry_date").GetString());
        var plain = Assert.Single(SentTo(CallbackFactory.PlainUrl, "400"));
        Assert.Equal("2026-12-13 08:05:09", plain.GetProperty("sub_date").GetString());
        Assert.Equal("2027-01-13 23:59:01", plain.GetProperty("expire_date").GetString());
    }

    [Fact]
    public async Task DisabledAndFailingDashboards_DoNotStopTheOthers()
    {
        // The fragments match the structured log's JSON, where @l is the level. Counts are taken
        // first because the log file already holds lines from earlier tests and runs.
        string[] failingLine = ["\"@l\":\"Warning\"", "\"DashboardName\":\"TestFailing\"", "\"StatusCode\":500"];
        string[] badIdLine = ["\"@l\":\"Error\"", "\"DashboardName\":\"TestBadId\""];
        var failing = CallbackLogLines(failingLine);
        var badId = CallbackLogLines(badIdLine);

        var response = await Post(factory.CreateClient(), "/api/Notification", "500");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // TestOff shares PlainId, so only its URL tells its posts apart.
        Assert.Empty(SentTo(CallbackFactory.OffUrl, "500"));
        Assert.Single(SentTo(CallbackFactory.PlainUrl, "500"));
        Assert.Single(SentTo(CallbackFactory.LegacyUrl, "500"));
        Assert.Equal(failing + 1, CallbackLogLines(failingLine));
        Assert.Equal(badId + 1, CallbackLogLines(badIdLine));
    }

    [Fact]
    public async Task NoEnabledDashboard_GivesAWarningAndForwardsNothing()
    {
        // PostConfigure runs after binding, so it disables every configured dashboard in this
        // extra host. Disposing it shuts that host down.
        using var allDisabled = factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
            services.PostConfigure<DashboardOptions>(options =>
            {
                foreach (var dashboard in options.Dashboards.Values) dashboard.Enabled = false;
            })));
        const string warning = "No dashboards are enabled";
        var before = CallbackLogLines(warning);

        var response = await Post(allDisabled.CreateClient(), "/api/Notification", "600");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The extra host is set up through this factory's ConfigureWebHost, so any post it made
        // would land in the same queue.
        Assert.DoesNotContain(factory.Sent, s => s.Body.GetProperty("msisdn").GetString() == "600");
        Assert.Equal(before + 1, CallbackLogLines(warning));
    }
}
