/*
 * Exposes a single POST endpoint at api/Notification that passes the bound callback to the
 * dashboard notifier and, once all forwards finish, replies 200 with a fixed success body.
 */
using Microsoft.AspNetCore.Mvc;
using ZalreRix.Models;
using ZalreRix.Services;

namespace ZalreRix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class NotificationController : Controller
    {
        private readonly IDashboardNotifier _dashboardNotifier;

        public NotificationController(IDashboardNotifier dashboardNotifier)
        {
            _dashboardNotifier = dashboardNotifier;
        }

        [HttpPost]
        public async Task<IActionResult> Notify(RequestNotifiModel request)
        {
            await _dashboardNotifier.NotifyAllAsync(request);

            // Per-dashboard failures are caught and logged inside the notifier, so they never
            // change this reply.
            return Ok(new Dictionary<string, object>
            {
                ["responseMessage"] = "successful",
                ["responseStatus"] = true,
                ["responseCode"] = 200
            });
        }
    }
}
