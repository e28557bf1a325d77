/*
 * Describes an overlay by string keys for language lookup, settings flag, group, geometry and
 * preview, plus availability and its settings list.
 */
using System.Collections.Generic;

namespace PaceMateApp.Models
{
    public enum OverlayAvailability { Live, Replay }

    public sealed class OverlayDescriptor
    {
        public string Key { get; init; } = "";
        // Labels sind Sprachschlüssel.
        public string NameKey { get; init; } = "";
        public string SubKey { get; init; } = "";
        public string TooltipKey { get; init; } = "";
        public string SettingsFlag { get; init; } = "";
        public OverlayAvailability Availability { get; init; }
        public string GroupKey { get; init; } = "";
        public string GeometryPrefix { get; init; } = "";
        public string PreviewKey { get; init; } = "";
        /// <summary>
        /// Defaults to an empty array, so enumerating it needs no null check when it is not set.
        /// </summary>
        public IReadOnlyList<SettingDescriptor> Settings { get; init; } = System.Array.Empty<SettingDescriptor>();
        public bool NeedsReferenceLap { get; init; }
        /// <summary>
        /// The only flag here that defaults to true.
        /// </summary>
        public bool ShowInCatalog { get; init; } = true;
        public bool ComingSoon { get; init; }
    }
}
