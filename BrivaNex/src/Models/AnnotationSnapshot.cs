namespace BrivaNex.Models
{
    /// <summary>
    /// An annotation of a chart snapshot: its type and state.
    /// </summary>
    public class AnnotationSnapshot
    {
        public string Type { get; set; }
        public bool IsEditable { get; set; }
        public bool IsVisible { get; set; }
    }
}
