/*
 * Inbound callback payload that the controller binds from the request body and the notifier copies
 * field by field into a RequestDashboardModel; its strings default to empty rather than null.
 */
namespace ZalreRix.Models
{
    public class RequestNotifiModel
    {
        public string msisdn { get; set; } = "";
        public string service_code { get; set; } = "";
        public string status { get; set; } = "";
        public string sub_date { get; set; } = "";
        public string expire_date { get; set; } = "";
        public string amount { get; set; } = "";
        public string? retry_date { get; set; }
        public bool previous_subscribed { get; set; }
        public bool unsubscription { get; set; }
        public int? micro_charging { get; set; }
    }
}
