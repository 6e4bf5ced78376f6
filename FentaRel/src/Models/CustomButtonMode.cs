namespace FentaRel.Models
{
    /// <summary>
    /// What a custom hud button does when clicked.
    /// </summary>
    public enum CustomButtonMode
    {
        /// <summary>
        /// Script is value 0, so it is what default(CustomButtonMode) yields.
        /// </summary>
        Script,
        Chain,
        Blueprint
    }
}
