/*
 * Builds a warranty configuration from three raw setting strings, parsing each on its own with a
 * logged fallback instead of an exception. An unusable address becomes null, a missing or
 * malformed plan id list becomes empty, and a missing or malformed cache lifetime becomes 24
 * hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.SharedLogic.Types;
using log4net;

namespace Vallalin.SharedLogic.Warranty
{
    public class WarrantyConfiguration : IWarrantyConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WarrantyConfiguration));

        /// <summary>
        /// Null when unset or unparsable; HostWarrantySynchronizer then creates no client and marks
        /// warranties as not up to date.
        /// </summary>
        public Uri WibsAddress { get; private set; }

        public IReadOnlyCollection<int> CallHomeWarrantyPlanIds { get; private set; }
        public TimeSpan WarrantyCacheLifeTime { get; private set; }

        public static WarrantyConfiguration Parse(
            string wibsAddressValue,
            string callHomeWarrantyPlanIdsValue,
            string warrantyCacheLifeTimeValue = null)
        {
            var configuration = new WarrantyConfiguration();

            if (string.IsNullOrWhiteSpace(wibsAddressValue))
            {
                Log.Warn("WIBSAddress is not setted or empty");
                configuration.WibsAddress = null;
            }
            else
            {
                try
                {
                    // The Uri constructor rejects relative or malformed strings, which lands in
                    // the catch below.
                    configuration.WibsAddress = new Uri(wibsAddressValue);
                }
                catch (Exception e)
                {
                    Log.Warn($"Error occured on parse WIBSAddress. Parsing value - '{wibsAddressValue}'.", e);
                    configuration.WibsAddress = null;
                }
            }

            if (string.IsNullOrWhiteSpace(callHomeWarrantyPlanIdsValue))
            {
                Log.Warn("CallHomeWarrantyPlanIds is not setted or empty");
                configuration.CallHomeWarrantyPlanIds = Array.Empty<int>();
            }
            else
            {
                try
                {
                    // Entries are trimmed and blanks dropped, so " 3, 7,,12 " yields [3, 7, 12]; a
                    // single non-integer entry, such as in "3,x", discards the whole list in the
                    // catch.
                    configuration.CallHomeWarrantyPlanIds =
                        callHomeWarrantyPlanIdsValue.Split(",")
                            .Select(s => s.Trim())
                            .Where(s => !string.IsNullOrWhiteSpace(s))
                            .Select(int.Parse).ToArray();
                }
                catch (Exception e)
                {
                    Log.Warn(
                        $"Error occured on parse CallHomeWarrantyPlanIds. Parsing value - '{callHomeWarrantyPlanIdsValue}'.",
                        e);
                    configuration.CallHomeWarrantyPlanIds = Array.Empty<int>();
                }
            }

            if (string.IsNullOrWhiteSpace(warrantyCacheLifeTimeValue))
            {
                Log.Warn($"Warranty cache lifetime is not setted or empty. Default value 24 hours is used.");
                // The same 24-hour default applies whether the value is absent or fails to parse.
                configuration.WarrantyCacheLifeTime = TimeSpan.FromHours(24);
            }
            else
            {
                try
                {
                    // Uses TimeSpan.Parse, so "02:00:00" is two hours and "1.00:00:00" is one day,
                    // while a bare "24" means 24 days, not hours.
                    configuration.WarrantyCacheLifeTime = TimeSpan.Parse(warrantyCacheLifeTimeValue);
                }
                catch (Exception e)
                {
                    Log.Warn(
                        $"Error occured on parse Warranty cache lifetime. Parsing value - '{warrantyCacheLifeTimeValue}'. Default value 24 hours is used",
                        e);
                    configuration.WarrantyCacheLifeTime = TimeSpan.FromHours(24);
                }
            }

            return configuration;
        }
    }
}
