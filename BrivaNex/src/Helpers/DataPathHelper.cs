/*
 * Turns a symbol and a data folder name into a prefixed source key, matching the folder name
 * without regard to case: XYZ with Web5M gives Web5m:XYZ.
 */
namespace BrivaNex.Helpers
{
    public static class DataPathHelper
    {
        public static string GetFilePathForSymbol(string symbol, string folderName)
        {
            if (string.IsNullOrEmpty(symbol)) return string.Empty;
            
            // An unknown folder name gives an empty string, and a null folderName throws at
            // ToLower.
            switch (folderName.ToLower())
            {
                case "webeod":
                    return "WebEOD:" + symbol;
                case "web30m":
                    return "Web30m:" + symbol;
                case "web5m":
                    return "Web5m:" + symbol;
                default:
                    return string.Empty;
            }
        }
    }
} 
