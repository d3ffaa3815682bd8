using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;

namespace ValdeVan
{
    [BepInPlugin("com.dorvevia.valdevan", "valdevan", "0.5.0")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is set first in Awake. Components log through it, so it must exist before any model
        /// spawns.
        /// </summary>
        internal static ManualLogSource Log;

        public static ConfigEntry<string> twilightSuits { get; private set; }
        public static ConfigEntry<string> trixieSuits { get; private set; }
        public static ConfigEntry<string> mcqueenSuits { get; private set; }
        public static ConfigEntry<string> burntrapSuits { get; private set; }
        public static ConfigEntry<string> burntrapEyeColor { get; private set; }
        public static ConfigEntry<float> burntrapEyeGlow { get; private set; }
        public static ConfigEntry<float> burntrapEyeTint { get; private set; }
        public static ConfigEntry<string> skullKidSuits { get; private set; }
        public static ConfigEntry<string> noelleSuits { get; private set; }
        public static ConfigEntry<string> smackoSuits { get; private set; }
        public static ConfigEntry<string> lindverneSuits { get; private set; }

        public static ConfigEntry<bool> idleMotion { get; private set; }
        public static ConfigEntry<bool> blinking { get; private set; }
        public static ConfigEntry<float> mouthSensitivity { get; private set; }
        public static ConfigEntry<bool> tailAlert { get; private set; }
        public static ConfigEntry<float> alertDistance { get; private set; }     // threat range around the wearer's feet
        public static ConfigEntry<float> alertHeight { get; private set; }       // same value as Alert Height in TailPreview

        /// <summary>
        /// Bind writes the default and description on first run; otherwise it returns the value
        /// saved in the file.
        /// </summary>
        private void InitConfig()
        {
            twilightSuits = Config.Bind("Suits", "Twilight suits", "Twilight",
                "Comma separated suit names that turn into Twilight. Vanilla names: Default, Orange suit, Green suit, Hazard suit, Pajama suit");
            trixieSuits = Config.Bind("Suits", "Trixie suits", "Trixie",
                "Comma separated suit names that turn into Trixie.");
            mcqueenSuits = Config.Bind("Suits", "Mejiro McQueen suits", "Mejiro McQueen",
                "Comma separated suit names that turn into Mejiro McQueen.");
            burntrapSuits = Config.Bind("Suits", "Burntrap suits", "Burntrap",
                "Comma separated suit names that turn into Burntrap.");
            burntrapEyeColor = Config.Bind("Burntrap", "Eye colour", "#B000FF",
                "Hex colour of Burntrap's eye glow.");
            burntrapEyeGlow = Config.Bind("Burntrap", "Eye glow", 0.6f,
                "Eye glow brightness. Around 1 or higher washes out to white in dark areas; 0.3 to 0.8 keeps the colour.");
            burntrapEyeTint = Config.Bind("Burntrap", "Eye tint", 0.5f,
                "How much the eye colour also tints the non-glowing part of the eyes. 0 = none, 1 = full.");
            skullKidSuits = Config.Bind("Suits", "Skull Kid suits", "Skull Kid",
                "Comma separated suit names that turn into Skull Kid.");
            noelleSuits = Config.Bind("Suits", "Noelle suits", "Noelle",
                "Comma separated suit names that turn into Noelle.");
            smackoSuits = Config.Bind("Suits", "Smacko suits", "Smacko",
                "Comma separated suit names that turn into Smacko.");
            lindverneSuits = Config.Bind("Suits", "Lindverne suits", "Lindverne",
                "Comma separated suit names that turn into Lindverne.");

            idleMotion = Config.Bind("Animation", "Tail and ear animation", true,
                "Tails sway and wag now and then, ears twitch (Noelle, Lindverne).");
            blinking = Config.Bind("Animation", "Blinking", true,
                "Random blinking (Noelle, Lindverne).");
            mouthSensitivity = Config.Bind("Animation", "Mouth sensitivity", 10f,
                "How wide mouths open for your voice (Noelle, Lindverne). 5 = subtle, 20 = wide open. 0 turns it off.");
            tailAlert = Config.Bind("Animation", "Tails react to enemies", true,
                "Tails lift up and go stiff when a living enemy is nearby (Noelle, Lindverne).");
            // Distance and height are in body heights of the wearer, not metres. IdleMotion
            // multiplies them by the measured height.
            alertDistance = Config.Bind("Animation", "Enemy alert distance", 7f,
                "How close (horizontally) an enemy has to be for the tails to react, in body heights of the model (7 = about 11 m for a player-sized model). Same value as Alert Distance in TailPreview.");
            alertHeight = Config.Bind("Animation", "Enemy alert height", 0.55f,
                "How far above or below the player's feet an enemy can be and still count, in body heights (keeps enemies on other floors out). Same value as Alert Height in TailPreview.");
        }

        // Load the asset bundles and register every model on startup.
        private void Awake()
        {
            Log = Logger;
            // Config must be bound before registration reads the suit lists.
            InitConfig();
            Assets.PopulateAssets();

            // Empty bundle dictionary means the plugin folder isn't loaded properly so models can not be registered
            if (Assets.Bundles.Count == 0) 
            {
                Log.LogError("No asset bundles loaded; no models registered.");
                return;
            }

            // Each model is registered for the suits named in its config entry
            Register(twilightSuits.Value, typeof(MRTWILIGHT));
            Register(trixieSuits.Value, typeof(MRTRIXIEMODEL));
            Register(mcqueenSuits.Value, typeof(MRMEJIROMCQUEEN));
            Register(burntrapSuits.Value, typeof(MRBURNTRAP));
            Register(skullKidSuits.Value, typeof(MRSKULLKID));
            Register(noelleSuits.Value, typeof(MRNOELLE));
            Register(smackoSuits.Value, typeof(MRSMACKO));
            Register(lindverneSuits.Value, typeof(MRLINDVERNE));

            new Harmony("com.dorvevia.valdevan").PatchAll();
            Log.LogInfo((object)"valdevan loaded (build: tail-alert-feet)");
        }

        /// <summary>
        /// Splits on commas and trims spaces, so " Twilight, Pajama suit ,," registers two suits
        /// and skips the empty entries. Case is kept as written.
        /// </summary>
        private static void Register(string suitList, System.Type replacement)
        {
            foreach (string suit in suitList.Split(','))
            {
                string name = suit.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                ModelReplacementAPI.RegisterSuitModelReplacement(name, replacement);
                Log.LogInfo(replacement.Name + " -> suit \"" + name + "\"");
            }
        }
    }
}
