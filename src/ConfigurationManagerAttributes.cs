namespace TheDeadRemain
{
    /// <summary>
    ///     Class to hold configuration attributes for the Configuration Manager. All fields are optional.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        ///     Optional integer specifying the order of a setting under its category.
        /// </summary>
        public int? Order;

        /// <summary>
        ///     Mark the setting as advanced.
        /// </summary>
        public bool? IsAdvanced;

        /// <summary>
        ///     Show this setting in the settings screen at all? If false, don't show.
        /// </summary>
        public bool? Browsable;

        /// <summary>
        ///     Optional name to show instead of the setting's actual name.
        /// </summary>
        public string DispName;

        /// <summary>
        ///     Show a numeric range as a percentage.
        /// </summary>
        public bool? ShowRangeAsPercent;

        /// <summary>
        ///     Read-only field that stops players from changing the value.
        /// </summary>
        public bool? ReadOnly;
    }
}
