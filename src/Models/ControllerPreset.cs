/*
 * Holds one saved set of controller-preparation settings and decides whether each of three
 * features is on. IsVJoyEnabled, IsHidHideEnabled and IsGremlinEnabled each return their explicit
 * Use flag when it is set. When it is null, they infer the answer from what was captured. So a
 * preset saved without those flags still behaves according to its recorded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StarLauncher.Models
{
    [Serializable]
    public sealed class ControllerPreset
    {
        public string Name { get; set; }
        public string VJoyConfigPath { get; set; }
        public List<string> VJoyCommands { get; set; }
        public string HidHideCliPath { get; set; }
        public string HidHideClientPath { get; set; }
        public bool HidHideCloakingEnabled { get; set; }
        public bool HidHideInverseEnabled { get; set; }
        public List<string> HidHideApplications { get; set; }
        public List<string> HidHideDevices { get; set; }
        public string GremlinPath { get; set; }
        public string GremlinProfilePath { get; set; }

        /// <summary>Explicit feature choices; null means infer from the captured settings.</summary>
        public bool? UseVJoy { get; set; }
        public bool? UseHidHide { get; set; }
        public bool? UseGremlin { get; set; }
        public bool StartGremlin { get; set; }
        public bool AutoActivateGremlin { get; set; }
        public bool AskToEnableGremlin { get; set; }
        public bool ShowVJoyDuringPreparation { get; set; }
        public bool ShowHidHideDuringPreparation { get; set; }
        public bool MinimizeGremlinAfterPreparation { get; set; }
        /// <summary>
        /// A value equal to default(DateTime) means nothing was captured; IsVJoyEnabled and
        /// IsHidHideEnabled treat any other value as evidence that the feature is in use.
        /// </summary>
        public DateTime VJoyCapturedAt { get; set; }
        public DateTime HidHideCapturedAt { get; set; }
        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// The lists start empty rather than null, so callers can add to them at once; the
        /// Is...Enabled methods still check for null lists.
        /// </summary>
        public ControllerPreset()
        {
            Name = "Star Citizen controllers";
            VJoyCommands = new List<string>();
            HidHideApplications = new List<string>();
            HidHideDevices = new List<string>();
            StartGremlin = false;
            AutoActivateGremlin = false;
            AskToEnableGremlin = true;
            ShowVJoyDuringPreparation = true;
            ShowHidHideDuringPreparation = true;
            MinimizeGremlinAfterPreparation = false;
        }

        public override string ToString() { return Name; }

        public bool IsVJoyEnabled()
        {
            // Example: with UseVJoy null, VJoyCapturedAt unset and one entry in VJoyCommands, the
            // result is true; with UseVJoy set to false, the result is false whatever was
            // captured.
            return UseVJoy ?? (VJoyCapturedAt != default(DateTime) || (VJoyCommands != null && VJoyCommands.Count > 0));
        }

        public bool IsHidHideEnabled()
        {
            // With UseHidHide null, any one of these is enough: a capture time, cloaking on, or a
            // non-empty application or device list. HidHideInverseEnabled alone does not count.
            return UseHidHide ?? (HidHideCapturedAt != default(DateTime) || HidHideCloakingEnabled
                || (HidHideApplications != null && HidHideApplications.Count > 0)
                || (HidHideDevices != null && HidHideDevices.Count > 0));
        }

        public bool IsGremlinEnabled()
        {
            // With UseGremlin null, a profile path that is only whitespace counts as no profile.
            return UseGremlin ?? !string.IsNullOrWhiteSpace(GremlinProfilePath);
        }
    }
}
