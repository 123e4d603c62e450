namespace RalviBex.Services
{
    /// <summary>Strongly-typed access to the "ValridexOptions" section of appsettings.json. Passwords are NOT stored here.</summary>
    public class ValridexOptions
    {
        public string ChromeDriverPath { get; set; } = string.Empty;
        public int PollingIntervalMinutes { get; set; } = 15;
        public bool WorkerEnabled { get; set; } = true;
        public int CatchUpDelaySeconds { get; set; } = 30;
        public int RetentionDays { get; set; } = 3;
        public int RequestTimeoutSeconds { get; set; } = 40;
        /// <summary>
        /// The client identifier marker is configurable instead of hard-coded.
        /// This should be set to this deployment's customer identifier.
        /// </summary>
        public string ClientIdMarker { get; set; } = "RALNEREX";

        public bool AutoUpdateEnabled { get; set; } = true;
        public string UpdateRepository { get; set; } = "calleria/RalviBex-Releases";
        public int UpdateCheckIntervalMinutes { get; set; } = 60;
    }
}
