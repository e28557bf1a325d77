/*
 * Describes one settings entry: Kind selects toggle, slider, colour, label, info text or metric
 * row. Sliders use Min, Max (defaulting to 1), Step, Format and Unit.
 */
namespace PaceMateApp.Models
{
    public enum SettingKind { Toggle, Slider, Color, SectionLabel, InfoText, MetricHeader, MetricRow }

    public sealed class SettingDescriptor
    {
        public string PropertyName { get; init; } = "";
        public string LabelKey { get; init; } = "";
        public string TooltipKey { get; init; } = "";
        public SettingKind Kind { get; init; }
        public double Min { get; init; }
        public double Max { get; init; } = 1.0;
        public double Step { get; init; }
        public string Format { get; init; } = "";
        public string Unit { get; init; } = "";
        // Spaltenpaar einer Messwert-Tabelle: Live- bzw. Referenzfahrtwert
        public string LiveFlagProperty { get; init; } = "";
        public string LiveColorProperty { get; init; } = "";
        public string RefFlagProperty { get; init; } = "";
        public string RefColorProperty { get; init; } = "";
    }
}
