using System;
using System.Collections.Generic;

namespace BrivaNex
{
    public class OverlayData
    {
        /// <summary>
        /// Each construction draws a new Id, so two overlays with the same name and inputs still
        /// differ.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string OverlayName { get; set; }
        public Dictionary<string, object> UserInputs { get; set; }

        // Property to indicate if this overlay uses the Indicator library
        public bool UsesLibrary { get; set; } = false;

        // Property to store the parent chart reference
        public ChartWindow ParentChart { get; }

        // Additional custom properties
        public object CustomProperties { get; set; }

        public OverlayData(string overlayName, Dictionary<string, object> userInputs, ChartWindow parentChart, object customProperties = null)
        {
            OverlayName = overlayName;
            UserInputs = userInputs;
            CustomProperties = customProperties;
            // ParentChart can be set only here. UserInputs and CustomProperties are kept as
            // passed, null included.
            ParentChart = parentChart;
        }
    }
}
