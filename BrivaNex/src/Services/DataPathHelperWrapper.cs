using BrivaNex.Helpers;
using BrivaNex.Interfaces;

namespace BrivaNex.Services
{
    /// <summary>
    /// IDataPathHelper over the static DataPathHelper.
    /// </summary>
    public class DataPathHelperWrapper : IDataPathHelper
    {
        public string? GetFilePathForSymbol(string symbol, string folderName) =>
            DataPathHelper.GetFilePathForSymbol(symbol, folderName);
    }
}
