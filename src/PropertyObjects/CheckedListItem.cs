namespace UniversalActivator.PropertyObjects
{
    /// <summary>
    /// One brand in the checklist; Id is its bit in the interest mask.
    /// </summary>
    public class CheckedListItem
    {
        public int Id { get; set; }
        public bool IsChecked { get; set; }
        public string Name { get; set; }
    }
}
