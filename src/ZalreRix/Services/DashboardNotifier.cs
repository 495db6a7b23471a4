/*
 * Forwards one callback to every enabled dashboard in configuration, in parallel, each with its
 * own named HTTP client, timeout and optional legacy date format. NotifyAllAsync reads the options
 * snapshot, keeps enabled entries and awaits one SendToDashboardAsync per target, which converts
 * the request, posts it as JSON and logs the outcome with elapsed time. Each send catches its own
 * exceptions, so one failing dashboard neither stops the others nor faults the awaited batch.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using ZalreRix.Models;
using ZalreRix.Options;

namespace ZalreRix.Services
{
    public class DashboardNotifier : IDashboardNotifier
    {
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// IOptionsSnapshot is recomputed per scope, so with the scoped registration each request
        /// sees the current DashboardSettings.
        /// </summary>
        private readonly IOptionsSnapshot<DashboardOptions> _options;
        private readonly ILogger<DashboardNotifier> _logger;

        public DashboardNotifier(IHttpClientFactory httpClientFactory, IOptionsSnapshot<DashboardOptions> options, ILogger<DashboardNotifier> logger)
        {
            _httpClientFactory = httpClientFactory;
            _options = options;
            _logger = logger;
        }

        public async Task NotifyAllAsync(RequestNotifiModel request)
        {
            var targets = _options.Value.Dashboards
                .Where(kvp => kvp.Value.Enabled)
                .ToList();

            if (targets.Count == 0)
            {
                _logger.LogWarning("No dashboards are enabled - callback was not forwarded anywhere.");
                return;
            }

            // WhenAll starts every send at once and completes when the slowest one finishes or
            // times out.
            var tasks = targets.Select(kvp => SendToDashboardAsync(kvp.Key, kvp.Value, request));
            await Task.WhenAll(tasks);
        }

        private async Task SendToDashboardAsync(string name, DashboardEndpoint dashboard, RequestNotifiModel request)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var dashboardRequest = RequestDashboardModel.GetDashBoardRequest(request);
                // An unparseable ServiceId throws here and lands in the catch, so that dashboard
                // is skipped and logged as a failure.
                dashboardRequest!.serviceId = System.Guid.Parse(dashboard.ServiceId);

                // Legacy dashboards expect dates as "yyyy-MM-dd HH:mm.ss.0";
                // convert only on that path, per endpoint.
                if (dashboard.UseLegacyDateFormat)
                {
                    // ToLegacyDate returns null only for null input, so the empty-string fallback
                    // keeps these non-nullable fields non-null.
                    dashboardRequest.sub_date = RequestDashboardModel.ToLegacyDate(dashboardRequest.sub_date) ?? "";
                    dashboardRequest.expire_date = RequestDashboardModel.ToLegacyDate(dashboardRequest.expire_date) ?? "";
                    dashboardRequest.retry_date = RequestDashboardModel.ToLegacyDate(dashboardRequest.retry_date);
                }

                var client = _httpClientFactory.CreateClient(name);
                // The factory returns a new client per call, so this Timeout applies to this send
                // only; a timeout surfaces as an exception and is logged below.
                client.Timeout = TimeSpan.FromSeconds(dashboard.TimeoutSeconds);

                var response = await client.PostAsJsonAsync(dashboard.ApiUrl, dashboardRequest);
                sw.Stop();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Dashboard {DashboardName} returned {StatusCode} for callback in {ElapsedMs}ms.", name, (int)response.StatusCode, sw.ElapsedMilliseconds);
                }
                else
                {
                    _logger.LogInformation("Dashboard {DashboardName} notified successfully in {ElapsedMs}ms.", name, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.LogError(ex, "Failed to notify dashboard {DashboardName} after {ElapsedMs}ms.", name, sw.ElapsedMilliseconds);
            }
        }
    }
}
