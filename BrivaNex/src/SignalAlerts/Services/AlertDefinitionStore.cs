/*
 * Keeps the list of alert definitions in one JSON file under progdata and reads and rewrites it
 * whole on every change. Each edit loads the current list, changes it in memory and saves it back,
 * so no state is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BrivaNex.AlgoSetup.Models;

namespace BrivaNex.SignalAlerts.Services
{
    public class AlertDefinitionStore
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progdata", "signal-alerts.json");

        public List<AlertDefinition> Load()
        {
            TryLoad(out var alerts);
            return alerts;
        }

        /// <summary>
        /// Returns false only when reading or parsing throws. A missing file or a JSON null yields
        /// an empty list and true.
        /// </summary>
        private bool TryLoad(out List<AlertDefinition> alerts)
        {
            alerts = new List<AlertDefinition>();
            try
            {
                if (File.Exists(FilePath))
                    alerts = JsonConvert.DeserializeObject<List<AlertDefinition>>(File.ReadAllText(FilePath))
                        ?? new List<AlertDefinition>();
                return true;
            }
            catch (Exception) { return false; }
        }

        public void Save(List<AlertDefinition> alerts)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(alerts, Formatting.Indented);
                File.WriteAllText(FilePath, json);
            }
            catch (Exception) { }
        }

        public void AddOrUpdate(AlertDefinition alert)
        {
            // A failed read aborts the edit, so an unreadable file is not replaced by a list
            // holding only this alert.
            if (!TryLoad(out var alerts))
                return;
            // Entries are matched by Id. Only a replaced entry gets LastModified stamped; a new
            // one is appended as given.
            var existing = alerts.FindIndex(a => a.Id == alert.Id);
            if (existing >= 0)
            {
                alert.LastModified = DateTime.Now;
                alerts[existing] = alert;
            }
            else
            {
                alerts.Add(alert);
            }
            Save(alerts);
        }

        public void Delete(Guid alertId)
        {
            if (!TryLoad(out var alerts))
                return;
            alerts.RemoveAll(a => a.Id == alertId);
            Save(alerts);
        }
    }
}
