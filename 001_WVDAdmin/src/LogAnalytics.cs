using System.Collections.Generic;

namespace WVDAdmin
{
    /// <summary>
    /// Log Analytics workspace as the ARM REST API returns it; customerId is the workspace id
    /// the agents use.
    /// </summary>
    public class LogAnalytics
    {
        public string id { get; set; }
        public LogAnalyticsProperties properties { get; set; }

        public class LogAnalyticsProperties
        {
            public string customerId { get; set; }
        }
    }

    /// <summary>
    /// Diagnostic settings of a resource; workspaceId is the ARM id of the target workspace.
    /// </summary>
    public class LogAnalyticsDiagnosticTargets
    {
        public List<DiagnosticSetting> value { get; set; } = new List<DiagnosticSetting>();

        public class DiagnosticSetting
        {
            public DiagnosticSettingProperties properties { get; set; }
        }

        public class DiagnosticSettingProperties
        {
            public string workspaceId { get; set; }
        }
    }
}
