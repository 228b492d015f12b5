using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrivaNex.RotationEngine.Scanner.Interfaces;

namespace BrivaNex.RotationEngine.Scanner.Services
{
    /// <summary>
    /// Hash-based offset calculator for deterministic, isolated period sampling
    /// </summary>
    public class HashBasedOffsetCalculator : IOffsetCalculator
    {
        public int CalculateOffset(string watchlistName, int numDays)
        {
            // With zero, one or a negative day count there is only one possible offset, and this
            // also avoids a modulo by zero.
            if (numDays <= 1)
                return 0;
            
            // Extract filename without path and extension
            var filename = Path.GetFileNameWithoutExtension(watchlistName);
            
            // Generate deterministic hash from filename
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(filename);
                var hashBytes = md5.ComputeHash(inputBytes);
                
                // Convert to positive integer
                var hashString = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                // The leading "0" keeps the top hex digit from being read as a sign bit, so the
                // value is never negative and the remainder stays in 0 to numDays-1; for numDays =
                // 5 the result is 0 to 4.
                var hashValue = System.Numerics.BigInteger.Parse("0" + hashString, NumberStyles.HexNumber);
                
                // Return offset within range [0, numDays-1]
                return (int)(hashValue % numDays);
            }
        }
    }
    
    /// <summary>
    /// Simple offset calculator that always returns 0 (maximum overlap, backward compatible)
    /// </summary>
    public class NoOffsetCalculator : IOffsetCalculator
    {
        public int CalculateOffset(string watchlistName, int numDays)
        {
            return 0;
        }
    }
}
