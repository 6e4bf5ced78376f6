using System.Globalization;

namespace FentaRel.Models
{
    /// <summary>
    /// One airflow band for sizing a diffuser runout: terminals whose CFM falls in
    /// [MinCfm, MaxCfm] get a round run of RoundSizeInches (0 keeps the neck size) and a flex
    /// tie-in of FlexLengthFeet.
    /// </summary>
    public class CfmSizingRule
    {
        public double MinCfm { get; set; }
        public double MaxCfm { get; set; }
        public double RoundSizeInches { get; set; }
        public double FlexLengthFeet { get; set; }

        /// <summary>True when the airflow lies in the band, both ends included.</summary>
        public bool Matches(double cfm)
        {
            return cfm >= MinCfm && cfm <= MaxCfm;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0}-{1:0} CFM: {2:0.#} in, flex {3:0.#} ft",
                MinCfm, MaxCfm, RoundSizeInches, FlexLengthFeet);
        }
    }
}
