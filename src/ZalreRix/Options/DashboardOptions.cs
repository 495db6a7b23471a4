namespace ZalreRix.Options
{
    /// <summary>
    /// Settings for a single dashboard callback receiver.
    /// </summary>
    public class DashboardEndpoint
    {
        public string ApiUrl { get; set; } = string.Empty;
        /// <summary>
        /// Must parse as a Guid. Otherwise every send to this dashboard throws and is logged as an
        /// error.
        /// </summary>
        public string ServiceId { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Set as HttpClient.Timeout for each send. A timeout, or a zero or negative value, ends
        /// that send with a logged error.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 10;

        // Formats dates as "yyyy-MM-dd HH:mm.ss.0" - required only by the
        // older dashboards; everything else gets a clean "yyyy-MM-dd HH:mm:ss".
        public bool UseLegacyDateFormat { get; set; }
    }

    /// <summary>
    /// Binds the "DashboardSettings" section. Dashboards are stored as a
    /// name -> settings dictionary, so adding/removing a receiver is a config
    /// change only - no code change or redeploy needed.
    /// </summary>
    public class DashboardOptions
    {
        /// <summary>
        /// Each key is the dashboard name used in log lines and as the HttpClient name.
        /// </summary>
        public Dictionary<string, DashboardEndpoint> Dashboards { get; set; } = new();
    }
}
