// Stand-in for the optional Configuration Manager plug-in (another author's settings window), written from its caller
// src/CarcassKeys.cs: its GUID and the DisplayingWindow property. Not the real plug-in.
using BepInEx;

namespace ConfigurationManager
{
    /// <summary>Loaded only when asked: <c>Chainloader.LoadPlugin(typeof(ConfigManagerPlugin))</c>.</summary>
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "1.0.0")]
    public partial class ConfigManagerPlugin : BaseUnityPlugin
    {
        /// <summary>Whether its settings window is open (settable, stand-in).</summary>
        public bool DisplayingWindow { get; set; }
    }
}
