using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// Spool naming, grouping and sheet options. The company policy fills them
    /// (BeaconCompanyPolicyClient.CreateSpoolSettings); with no policy the defaults stand.
    /// </summary>
    public class SpoolSettings
    {
        public string NamePrefix { get; set; } = "SPL";
        public string DisciplineCode { get; set; } = "M";
        /// <summary>Format of the running number: "D3" gives 001.</summary>
        public string NumberFormat { get; set; } = "D3";
        public string SchedulePrefix { get; set; } = "";
        public int StartNumber { get; set; } = 1;
        /// <summary>0 means no maximum.</summary>
        public int MaxPartsPerSpool { get; set; }
        public int MinFittingsForSpool { get; set; }
        public bool CreateAssembly { get; set; } = true;
        public bool CreateColorMapView { get; set; } = true;
        public bool CreateSummarySchedule { get; set; } = true;
        public bool IncludePlanView { get; set; } = true;
        public bool IncludeIsoView { get; set; } = true;
        public bool IncludeBOM { get; set; } = true;
        public bool AutoDimension { get; set; } = true;
        public bool AutoTag { get; set; } = true;
        /// <summary>View scales in inches per foot: 0.25 is 1/4" = 1'-0".</summary>
        public double PlanViewScale { get; set; } = 0.25;
        public double IsoViewScale { get; set; } = 0.25;
        public string TitleBlockFamily { get; set; }
        public string TitleBlockType { get; set; }

        /// <summary>The spool number stamped on FF_Spool, e.g. M-SPL-001.</summary>
        public string FormatSpoolNumber(int number)
        {
            return Join(DisciplineCode, NamePrefix, number.ToString(NumberFormat));
        }

        /// <summary>The schedule number stamped on FF_ScheduleNumber.</summary>
        public string FormatScheduleNumber(int number)
        {
            return Join(SchedulePrefix, number.ToString(NumberFormat));
        }

        private static string Join(params string[] parts)
        {
            var kept = new List<string>();
            foreach (var part in parts)
                if (!string.IsNullOrWhiteSpace(part)) kept.Add(part.Trim());
            return string.Join("-", kept);
        }
    }
}
