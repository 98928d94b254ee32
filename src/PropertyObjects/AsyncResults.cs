using System.Windows.Controls;

namespace UniversalActivator.PropertyObjects
{
    /// <summary>
    /// What the activation task hands back to the UI thread.
    /// </summary>
    public class AsyncResults
    {
        public Grid SwitchToGrid { get; set; }
        public bool ActionResult { get; set; }
        public string ActionResultMessage { get; set; }
        public bool IsActivated { get; set; }
    }
}
