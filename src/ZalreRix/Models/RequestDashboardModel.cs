/*
 * Outbound payload sent to each dashboard: the callback fields plus a serviceId that the notifier
 * fills per endpoint, and a helper that rewrites dates into the legacy form some endpoints need.
 */
using System.Globalization;

namespace ZalreRix.Models
{
    public class RequestDashboardModel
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
        public Guid? serviceId { get; set; }

        /// <summary>
        /// Copies every callback field except serviceId, which stays null for the caller to set;
        /// returns null only for a null input.
        /// </summary>
        public static RequestDashboardModel? GetDashBoardRequest(RequestNotifiModel model)
        {
            if (model is null) return null;

            return new RequestDashboardModel
            {
                msisdn = model.msisdn,
                service_code = model.service_code,
                status = model.status,
                sub_date = model.sub_date,
                expire_date = model.expire_date,
                retry_date = model.retry_date,
                amount = model.amount,
                previous_subscribed = model.previous_subscribed,
                unsubscription = model.unsubscription,
                micro_charging = model.micro_charging
            };
        }

        // Converts the incoming "yyyy-MM-dd HH:mm:ss" (24h, globally unambiguous)
        // to the legacy "yyyy-MM-dd HH:mm.ss.0" form older dashboards expect.
        // Returns the value untouched if it doesn't match the known input format.
        public static string? ToLegacyDate(string? value)
        {
            // Null, empty or whitespace input comes back unchanged, so a null retry_date passes
            // through as null.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // Parsing uses the trimmed text, but when it fails the original, untrimmed value is
            // returned.
            if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return value;
            }

            // The quoted literals fix the dot separators and the trailing .0, so a time of
            // 13:45:07 becomes 13:45.07.0.
            return parsed.ToString("yyyy-MM-dd HH:mm'.'ss'.0'", CultureInfo.InvariantCulture);
        }
    }
}
