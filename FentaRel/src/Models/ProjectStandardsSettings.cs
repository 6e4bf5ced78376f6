/*
 * Describes the project's standards profile: facility type, jurisdiction, the adopted codes,
 * supplemental standards and the clearance checks. Normalize puts the values into a usable range
 * after editing or loading.
 */
namespace FentaRel.Models {
    public class ProjectStandardsSettings {
        public string ProfileId { get; set; } = "commercial-default";
        public string ProfileName { get; set; } = "Commercial Default";
        public string FacilityType { get; set; } = "Commercial";
        public string Jurisdiction { get; set; } = "";
        public string AdoptedBuildingCode { get; set; } = "IBC 2024";
        public string AdoptedMechanicalCode { get; set; } = "IMC 2024";
        public string AdoptedPlumbingCode { get; set; } = "IPC 2024";
        public string AdoptedFireCode { get; set; } = "IFC 2024";
        public string AdoptedElectricalCode { get; set; } = "NFPA 70 (NEC) 2023";
        public string AdoptedEnergyCode { get; set; } = "IECC 2024";
        public string SupplementalStandards { get; set; } =
            "SMACNA HVAC Duct Construction Standards (Metal & Flexible)";
        public bool HealthcareGuidanceEnabled { get; set; } = false;
        public double MinWallClearanceInches { get; set; } = 6.0;
        public double MinServiceClearanceInches { get; set; } = 30.0;
        public bool EnforceWallClearanceWarnings { get; set; } = true;
        public bool IncludeLinkedWalls { get; set; } = false;
        public bool AutoSelectViolations { get; set; } = true;
        public string Notes { get; set; } = "";

        public static ProjectStandardsSettings CreateDefault() {
            return new ProjectStandardsSettings();
        }

        /// <summary>
        /// Fills blank identity fields and clamps both clearances. Minimum wall clearance is held
        /// to 0–120 inches, so -3 becomes 0 and 150 becomes 120. Minimum service clearance is held
        /// to 0–240 inches. Null code and note strings become empty. A blank profile id becomes
        /// "custom", not the default id.
        /// </summary>
        public void Normalize() {
            if (string.IsNullOrWhiteSpace(ProfileId)) ProfileId = "custom";
            if (string.IsNullOrWhiteSpace(ProfileName)) ProfileName = "Custom";
            if (string.IsNullOrWhiteSpace(FacilityType)) FacilityType = "Commercial";
            if (MinWallClearanceInches < 0) MinWallClearanceInches = 0;
            if (MinWallClearanceInches > 120) MinWallClearanceInches = 120;
            if (MinServiceClearanceInches < 0) MinServiceClearanceInches = 0;
            if (MinServiceClearanceInches > 240) MinServiceClearanceInches = 240;
            Notes = Notes ?? "";
            Jurisdiction = Jurisdiction ?? "";
            AdoptedBuildingCode = AdoptedBuildingCode ?? "";
            AdoptedMechanicalCode = AdoptedMechanicalCode ?? "";
            AdoptedPlumbingCode = AdoptedPlumbingCode ?? "";
            AdoptedFireCode = AdoptedFireCode ?? "";
            AdoptedElectricalCode = AdoptedElectricalCode ?? "";
            AdoptedEnergyCode = AdoptedEnergyCode ?? "";
            SupplementalStandards = SupplementalStandards ?? "";
        }
    }
}
