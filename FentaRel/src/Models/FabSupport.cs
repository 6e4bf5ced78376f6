namespace FentaRel.Models
{
    /// <summary>Single support id (service + button) from the install dialog's support combo.</summary>
    public class FabSupport
    {
        public string ServiceName { get; set; } = "";
        public string ButtonName { get; set; } = "";

        public override string ToString()
        {
            // Without a service name only the button is shown, and with both empty the result is
            // an empty string.
            if (!string.IsNullOrEmpty(ServiceName))
                return ServiceName + " → " + ButtonName;
            return ButtonName;
        }
    }
}
