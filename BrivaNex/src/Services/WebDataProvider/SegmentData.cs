namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Display renders Name "Cash", Code "C", Id 2 as "Cash (C) ID: 2". A null Name or Code renders
    /// as empty text.
    /// </summary>
    public class SegmentData
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }

        // Display property for easier binding in ComboBox
        public string Display => $"{Name} ({Code}) ID: {Id}";
    }
}
