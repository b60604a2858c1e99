/*
 * Groups nullable fields for optional per-entry settings hints; a null field sets no hint.
 */
namespace TheDeadRemain;

internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? Browsable;
    public bool? IsAdvanced;
    public string DispName;
    public bool? ReadOnly;
    public bool? ShowRangeAsPercent;
}
