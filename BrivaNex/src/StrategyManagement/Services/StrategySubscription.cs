/*
 * Records one strategy's subscription to market data for a single symbol and bar length; every
 * property except IsActive is fixed at construction, and GetFeedKey joins symbol and minutes into
 * one key string.
 */
using System;
using System.Windows;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services
{
    // Represents a strategy's subscription to market data
    public class StrategySubscription
    {
        public Guid StrategyId { get; }
        public string Symbol { get; }
        public int CompressionMinutes { get; }
        public bool IsActive { get; set; } = true;
        public DateTime SubscribedAt { get; }

        public StrategySubscription(Guid strategyId, string symbol, int compressionMinutes)
        {
            StrategyId = strategyId;
            Symbol = symbol;
            CompressionMinutes = compressionMinutes;
            SubscribedAt = DateTime.Now;
        }

        public string GetFeedKey()
        {
            // For example, symbol "ES" with 5 minutes gives "ES_5".
            return $"{Symbol}_{CompressionMinutes}";
        }
    }
}
