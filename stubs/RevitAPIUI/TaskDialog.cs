// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): TaskDialog writes to the console and reads the chosen button from standard input.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// This stub has no Ok or Retry result, unlike Revit's TaskDialogResult, which has both.
    /// </summary>
    public enum TaskDialogResult
    {
        None = 0,
        Cancel = 2,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003
    }

    /// <summary>
    /// This stub has no Ok or Retry button, unlike Revit's TaskDialogCommonButtons, which has both.
    /// </summary>
    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Close = 32
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003
    }

    public class TaskDialog
    {
        private readonly List<KeyValuePair<TaskDialogResult, string>> _links = new List<KeyValuePair<TaskDialogResult, string>>();
        private bool _verificationChecked;

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        /// <summary>
        /// This stub only stores the flag and Show never reads it, unlike Revit, where it lets the
        /// user close the dialog with Esc or the title-bar close button.
        /// </summary>
        public bool AllowCancellation { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent = null)
        {
            _links.Add(new KeyValuePair<TaskDialogResult, string>((TaskDialogResult)id,
                string.IsNullOrEmpty(supportingContent) ? mainContent : mainContent + " - " + supportingContent));
        }

        public bool WasVerificationChecked() => _verificationChecked;

        public static TaskDialogResult Show(string title, string mainInstruction)
            => Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        /// <summary>
        /// Prints the dialog and its buttons, then reads one line naming a button (its number or
        /// its name). An empty or unknown answer, or the end of input, takes the default button.
        /// </summary>
        public TaskDialogResult Show()
        {
            var choices = new List<KeyValuePair<TaskDialogResult, string>>(_links);
            foreach (TaskDialogCommonButtons b in new[] { TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No,
                                                          TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Close })
                if ((CommonButtons & b) != 0)
                    choices.Add(new KeyValuePair<TaskDialogResult, string>((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString()), b.ToString()));
            if (choices.Count == 0)
                choices.Add(new KeyValuePair<TaskDialogResult, string>(TaskDialogResult.Close, "Close"));

            var chosen = DefaultButton != TaskDialogResult.None && choices.Exists(c => c.Key == DefaultButton)
                ? DefaultButton : choices[0].Key;

            Console.WriteLine("=== TaskDialog: " + Title + " ===");
            if (!string.IsNullOrEmpty(MainInstruction)) Console.WriteLine(MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            if (!string.IsNullOrEmpty(ExpandedContent)) Console.WriteLine(ExpandedContent);
            for (int i = 0; i < choices.Count; i++)
                Console.WriteLine("  [" + (i + 1) + "] " + choices[i].Value + (choices[i].Key == chosen ? " (default)" : ""));
            Console.WriteLine("Choose a button (number or name; empty takes the default):");

            string answer = ReadAnswer()?.Trim();
            if (!string.IsNullOrEmpty(answer))
            {
                if (int.TryParse(answer, out int n) && n >= 1 && n <= choices.Count)
                    chosen = choices[n - 1].Key;
                else if (Enum.TryParse(answer, true, out TaskDialogResult named) && choices.Exists(c => c.Key == named))
                    chosen = named;
            }

            if (!string.IsNullOrEmpty(VerificationText))
            {
                Console.WriteLine("[ ] " + VerificationText + " (y/N):");
                string check = ReadAnswer();
                _verificationChecked = check != null && check.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
                Console.WriteLine("-> " + (_verificationChecked ? "checked" : "not checked"));
            }

            Console.WriteLine("-> " + chosen);
            return chosen;
        }

        /// <summary>Reads one answer line (null at the end of input).</summary>
        internal static string ReadAnswer() => Console.In.ReadLine();
    }
}
