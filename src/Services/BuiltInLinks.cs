/*
 * Holds a fixed table of named web links and looks one up by key, returning null for any key it
 * does not hold.
 */
using System.Collections.Generic;

namespace StarLauncher.Services
{
    public static class BuiltInLinks
    {
        /// <summary>
        /// The readonly modifier fixes only the field's reference; entries can still be added,
        /// changed or removed through the IDictionary. Keys use the default ordinal comparer, so
        /// lookup is case-sensitive.
        /// </summary>
        public static readonly IDictionary<string, string> All = new Dictionary<string, string>
        {
            { "missionsSheet", "https://docs.google.com/spreadsheets/d/EXAMPLE_MISSIONS_SHEET_ID/edit" },
            { "toolsSheet", "https://docs.google.com/spreadsheets/d/EXAMPLE_TOOLS_SHEET_ID/edit" },
            { "rsiWebsite", "https://robertsspaceindustries.com/en/" },
            { "spectrum", "https://robertsspaceindustries.com/spectrum/community/SC" },
            { "missionDatabase", "https://scmdb.net/" },
            { "scMarketplace", "https://sc-market.space/" },
            { "uexCorp", "https://uexcorp.space/marketplace" },
            { "erkul", "https://erkul.games/calculator" },
            { "shipsPerformance", "https://www.spviewer.eu/" },
            { "subliminalKeybinds", "https://subliminal.gg/projects" },
            { "hangarLink", "https://hangar.link/" }
        };

        public static string Get(string key)
        {
            string value;
            // An unknown key yields null rather than an exception, but a null key makes
            // TryGetValue throw, so callers must pass a non-null key.
            return All.TryGetValue(key, out value) ? value : null;
        }
    }
}
