/*
 * Exposes a POST endpoint that hands the posted notification request to the injected dashboard
 * notifier and replies 200 once that call completes.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using ZalreRix.Models;
using ZalreRix.Services;

namespace ZalreRix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class NotifactionController : Controller
    {
        private readonly IDashboardNotifier _dashboardNotifier;
        public NotifactionController(IDashboardNotifier dashboardNotifier)
        {
            _dashboardNotifier = dashboardNotifier;
        }

        [HttpPost]
        public async Task<IActionResult> Notify(RequestNotifiModel request)
        {
           
            // Because this is awaited before Ok, an exception from the notifier skips the 200
            // reply.
            await _dashboardNotifier.NotifyAllAsync(request);
            return Ok();
        }
    }
}
