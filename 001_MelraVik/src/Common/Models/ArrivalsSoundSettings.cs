using System.Collections.Generic;

namespace MelraVik.Common.Models
{
    /// <summary>
    /// Screen settings returned by the Arrivals PlaySoundSettings operation (camelCase JSON).
    /// A null ExternalOrderNumberSources means the setting was not received; an empty list allows
    /// no source.
    /// </summary>
    public class ArrivalsSoundSettings
    {
        public int SchemaVersion { get; set; }
        public bool HideExternalNumbers { get; set; }
        public List<ArrivalsOrderNumberSource> OrderNumberSources { get; set; }
        public List<ArrivalsExternalNumberSource> ExternalOrderNumberSources { get; set; }
        public List<ArrivalsDisplaySettings> Displays { get; set; }
    }

    /// <summary>
    /// Settings of one Arrivals screen, found by Code. An empty filter list means no restriction,
    /// except Areas: a screen without areas shows no order.
    /// </summary>
    public class ArrivalsDisplaySettings
    {
        public string Code { get; set; }
        public List<ArrivalsAreaSettings> Areas { get; set; }
        public List<string> OrderTypes { get; set; }
        public List<string> OrderTypeFilter { get; set; }
        public List<string> ShowOrderSources { get; set; }
        public string TableFilterMode { get; set; }
        public List<string> SelectedTables { get; set; }
        public List<string> TerminalGroups { get; set; }
        /// <summary>
        /// Null when the screen has no own setting; the merged list of the settings is used then.
        /// </summary>
        public List<ArrivalsExternalNumberSource> ExternalOrderNumberSources { get; set; }
    }

    /// <summary>
    /// One order area of a screen: its order types and the source mode with its selected sources.
    /// </summary>
    public class ArrivalsAreaSettings
    {
        public List<string> OrderTypes { get; set; }
        public string DisplayOrderSources { get; set; }
        public List<string> SelectOrderSources { get; set; }
    }

    /// <summary>
    /// Order number rule of a source: short name put before the number, total length and the lead
    /// symbol used for padding.
    /// </summary>
    public class ArrivalsOrderNumberSource
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
        public string DisplayShortName { get; set; }
        public int DisplayOrderNumberLength { get; set; }
        public string LeadOrderNumberSymbol { get; set; }
    }

    /// <summary>
    /// Order source whose external number is shown; Id -3 stands for all sources.
    /// </summary>
    public class ArrivalsExternalNumberSource
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
