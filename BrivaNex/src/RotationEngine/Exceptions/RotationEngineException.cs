using System;

namespace BrivaNex.RotationEngine.Exceptions
{
    /// <summary>
    /// Base exception for the market rotation engine
    /// </summary>
    public class RotationEngineException : Exception
    {
        /// <summary>
        /// Catching this base type also catches the data, configuration and strategy exceptions
        /// below.
        /// </summary>
        public RotationEngineException(string message) : base(message) { }
        
        /// <summary>
        /// Pass the underlying exception through so its stack trace is preserved.
        /// </summary>
        public RotationEngineException(string message, Exception innerException) 
            : base(message, innerException) { }
    }
    
    /// <summary>
    /// Exception thrown when insufficient data is available for analysis
    /// </summary>
    public class InsufficientDataException : RotationEngineException
    {
        /// <summary>
        /// Derives from the engine base type, so callers that catch RotationEngineException also
        /// handle this.
        /// </summary>
        public InsufficientDataException(string message) : base(message) { }
        
        public InsufficientDataException(string message, Exception innerException) 
            : base(message, innerException) { }
    }
    
    /// <summary>
    /// Exception thrown when configuration is invalid
    /// </summary>
    public class InvalidConfigurationException : RotationEngineException
    {
        /// <summary>
        /// Note that BacktestConfiguration.Validate throws ArgumentException rather than this type.
        /// </summary>
        public InvalidConfigurationException(string message) : base(message) { }
        
        public InvalidConfigurationException(string message, Exception innerException) 
            : base(message, innerException) { }
    }
    
    /// <summary>
    /// Exception thrown when a strategy operation fails
    /// </summary>
    public class StrategyException : RotationEngineException
    {
        /// <summary>
        /// Wrap failures raised inside a strategy so callers can tell them apart from data and
        /// configuration errors.
        /// </summary>
        public StrategyException(string message) : base(message) { }
        
        public StrategyException(string message, Exception innerException) 
            : base(message, innerException) { }
    }
}
