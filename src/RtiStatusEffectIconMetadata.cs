/*
 * Holds fixed descriptive data for one status-effect icon, all set once in the constructor.
 */
namespace RepoTwitchIntegration
{
    internal sealed class RtiStatusEffectIconMetadata
    {
        public string EffectKey { get; private set; }
        public string DisplayName { get; private set; }
        public string AssetName { get; private set; }
        public RtiStatusEffectIconKind Kind { get; private set; }
        public int SortOrder { get; private set; }

        /// <summary>
        /// Null strings become "", so readers never get a null text field.
        /// </summary>
        public RtiStatusEffectIconMetadata(string effectKey, string displayName, string assetName, RtiStatusEffectIconKind kind, int sortOrder)
        {
            EffectKey = effectKey ?? "";
            DisplayName = displayName ?? "";
            AssetName = assetName ?? "";
            Kind = kind;
            SortOrder = sortOrder;
        }
    }
}
