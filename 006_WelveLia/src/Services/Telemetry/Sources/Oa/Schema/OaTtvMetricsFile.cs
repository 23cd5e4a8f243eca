/*
 * Plain data classes for a Ttv metrics file holding three lists of entries: personnel markup, RPA
 * candidate robotization and personnel FRD. Each entry pairs a creation time with the time of a
 * first follow-up event and carries its Ttv value as a string.
 */
using System.Collections.Generic;

namespace WelveLia.Services.Telemetry.Sources.Oa.Schema {
    public class OaPersonnelMarkupTtvMetrics {
        public int PersonnelId { get; set; }
        public DateTime? CreatedPersonnelData { get; set; }
        public DateTime? FirstMarkupAt { get; set; }
        public string TtvMarkup { get; set; }
    }

    public class OaRpaRobotizationTtvMetrics {
        public Guid RpaCandidateId { get; set; }
        /// <summary>
        /// Unlike the personnel entries, the candidate creation time cannot be null.
        /// </summary>
        public DateTime CreatedRpaCandidate { get; set; }
        public DateTime? FirstRpaListExport { get; set; }
        public string TtvRobotization { get; set; }
    }

    public class OaPersonnelFrdTtvMetrics {
        public int PersonnelId { get; set; }
        public DateTime? CreatedPersonnelData { get; set; }
        public DateTime? FirstAnalysisAt { get; set; }
        public string TtvFrd { get; set; }
    }

    public class OaTtvMetricsFile {
        /// <summary>
        /// Each list starts empty rather than null.
        /// </summary>
        public List<OaPersonnelMarkupTtvMetrics> Markup { get; set; } = [];
        public List<OaRpaRobotizationTtvMetrics> Robotization { get; set; } = [];
        public List<OaPersonnelFrdTtvMetrics> Frd { get; set; } = [];
    }

}
