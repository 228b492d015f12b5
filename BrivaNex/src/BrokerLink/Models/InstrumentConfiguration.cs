using System;

namespace BrivaNex.BrokerLink.Models
{
    /// <summary>
    /// Complete instrument configuration for trading
    /// </summary>
    public class InstrumentConfiguration
    {
        /// <summary>
        /// Instrument type (EQUITY, FUTURES, OPTIONS)
        /// </summary>
        public string InstrumentType { get; set; } = "EQUITY";

        /// <summary>
        /// Exchange name (NSE, NFO, MCX, etc.)
        /// </summary>
        public string Exchange { get; set; } = "NSE";

        /// <summary>
        /// Segment (EQ for equity, FO for F&O)
        /// </summary>
        public string Segment { get; set; } = "EQ";

        /// <summary>
        /// Symbol/Ticker/Stock name (e.g., RELIANCE, NIFTY, BANKNIFTY)
        /// </summary>
        public string Symbol { get; set; } = "";

        /// <summary>
        /// Contract month selection (for F&O)
        /// Values: NEAR, NEXT, FAR
        /// </summary>
        public string Contract { get; set; } = "NEAR";

        /// <summary>
        /// Expiry type (WEEKLY or MONTHLY) - for F&O only
        /// </summary>
        public string Expiry { get; set; } = "WEEKLY";

        /// <summary>
        /// Option type (CE for Call, PE for Put) - for options only
        /// </summary>
        public string OptionType { get; set; } = "CE";

        /// <summary>
        /// ATM offset for options
        /// 0 = ATM, positive = OTM higher strikes, negative = ITM lower strikes
        /// Example: +1 = 1 step higher than ATM, -1 = 1 step lower than ATM
        /// </summary>
        public int ATMOffset { get; set; } = 0;

        /// <summary>
        /// Clone configuration
        /// </summary>
        public InstrumentConfiguration Clone()
        {
            // Every member is a string or an int, so this copy shares nothing that can be changed
            // through the other instance.
            return new InstrumentConfiguration
            {
                InstrumentType = InstrumentType,
                Exchange = Exchange,
                Segment = Segment,
                Symbol = Symbol,
                Contract = Contract,
                Expiry = Expiry,
                OptionType = OptionType,
                ATMOffset = ATMOffset
            };
        }

        /// <summary>
        /// Validate configuration
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = string.Empty;

            // Exchange and Segment have defaults but Symbol starts empty, so a new instance fails
            // here with "Symbol is required".
            if (string.IsNullOrWhiteSpace(Exchange))
            {
                errorMessage = "Exchange is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Segment))
            {
                errorMessage = "Segment is required";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Symbol))
            {
                errorMessage = "Symbol is required";
                return false;
            }

            // For F&O instruments, validate additional fields
            if (InstrumentType?.ToUpper() == "FUTURES" || InstrumentType?.ToUpper() == "OPTIONS")
            {
                // The type comparison ignores case. A null or unrecognised InstrumentType skips
                // the derivative checks entirely.
                if (string.IsNullOrWhiteSpace(Contract))
                {
                    errorMessage = "Contract is required for derivatives";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(Expiry))
                {
                    errorMessage = "Expiry is required for derivatives";
                    return false;
                }
            }

            // For options, validate option type
            if (InstrumentType?.ToUpper() == "OPTIONS")
            {
                // Options must pass the derivative checks above as well as this one.
                if (string.IsNullOrWhiteSpace(OptionType))
                {
                    errorMessage = "Option Type (CE/PE) is required for options";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get display string
        /// </summary>
        public override string ToString()
        {
            // For options, the offset sign is written as shown. With symbol ABC, WEEKLY expiry, CE
            // and an offset of 2 the result is "ABC WEEKLY CE ATM+2". With an offset of -1 it is
            // "ABC WEEKLY CE ATM-1". An offset of 0 gives "ATM".
            return InstrumentType?.ToUpper() switch
            {
                "EQUITY" => $"{Symbol} Equity on {Exchange}",
                "FUTURES" => $"{Symbol} {Expiry} Future ({Contract})",
                "OPTIONS" => $"{Symbol} {Expiry} {OptionType} {(ATMOffset == 0 ? "ATM" : (ATMOffset > 0 ? $"ATM+{ATMOffset}" : $"ATM{ATMOffset}"))}",
                _ => $"{Symbol} ({InstrumentType})"
            };
        }
    }
}
