namespace BrivaNex.Services.WebDataProvider
{
    /// <summary>
    /// Display joins the name and id. For example, Name "Main" with Id 7 gives "Main ID: 7". A null
    /// Name renders as empty text.
    /// </summary>
    public class ExchangeData
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }

        // Display property for easier binding in ComboBox
        public string Display => $"{Name} ID: {Id}";
    }
}
