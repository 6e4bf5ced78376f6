namespace FentaRel.UI
{
    /// <summary>
    /// Partial class skeleton — required by MagicResultsForm.cs.
    /// All controls are created programmatically.
    /// </summary>
    partial class MagicResultsForm
    {
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
