namespace UniversalActivator.PropertyObjects
{
    /// <summary>
    /// The colours the window binds, as WPF colour strings.
    /// </summary>
    public class Colors
    {
        public string Background { get; set; } = "#FFF4F6F8";
        public string Foreground { get; set; } = "#FF1E2A36";
        public string Accent { get; set; } = "#FF1F5FA8";
    }
}
