/*
 * Abstraction the controller depends on, registered scoped with DashboardNotifier.
 */
using ZalreRix.Models;

namespace ZalreRix.Services
{
    public interface IDashboardNotifier
    {
        Task NotifyAllAsync(RequestNotifiModel request);
    }
}
