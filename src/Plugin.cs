/*
 * Binds every user setting, loads the embedded bundles and maps configured suit names to
 * replacement types through ModelReplacementAPI when BepInEx starts the plugin. Awake keeps a
 * fixed order: the logger first, because the asset loader and Register write to it; config next,
 * because registration reads the suit lists; then bundles, suit registration, sounds, a persistent
 * host object carrying DeathWatcher and ScannerManager, and the Harmony patches last. The config
 * entries are static so other classes can read their Value, and they stay null until InitConfig
 * has run. If no bundle loads, Awake logs an error and stops before registration.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan
{
    /// <summary>
    /// BepInEx loads ModelReplacementAPI before this plugin and will not load this plugin without
    /// it. The soft dependency only makes this plugin load after that other plugin when it is
    /// installed.
    /// </summary>
    [BepInPlugin("com.dorvevia.valdevan", "valdevan", "0.13.2")]
    [BepInDependency("meow.ModelReplacementAPI")]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set to the plugin's logger at the start of Awake; Assets and Register log through it,
        /// and it is null before then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Each suit list is a comma-separated string that Register reads once in Awake, so edits
        /// made while the game runs do not change which suits are replaced.
        /// </summary>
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
        public static ConfigEntry<string> phoenixSuits { get; private set; }
        public static ConfigEntry<string> shunguangSuits { get; private set; }
        public static ConfigEntry<bool> idleMotion { get; private set; }
        public static ConfigEntry<bool> blinking { get; private set; }
        public static ConfigEntry<bool> eyeTracking { get; private set; }
        public static ConfigEntry<float> mouthSensitivity { get; private set; }
        public static ConfigEntry<bool> tailAlert { get; private set; }
        public static ConfigEntry<float> alertDistance { get; private set; }
        public static ConfigEntry<float> alertHeight { get; private set; }
        public static ConfigEntry<bool> spawnSounds { get; private set; }
        public static ConfigEntry<bool> deathSounds { get; private set; }
        public static ConfigEntry<bool> soundOcclusion { get; private set; }

        // barcode scanner (Tower Unite)
        public static ConfigEntry<bool> scannerEnabled { get; private set; }
        public static ConfigEntry<string> scannerKey { get; private set; }
        public static ConfigEntry<float> scannerRange { get; private set; }
        public static ConfigEntry<float> scannerLaserTime { get; private set; }
        public static ConfigEntry<float> scannerCooldown { get; private set; }
        public static ConfigEntry<float> scannerLaserWidth { get; private set; }
        public static ConfigEntry<float> scannerDotTime { get; private set; }
        public static ConfigEntry<float> scannerDotSize { get; private set; }
        public static ConfigEntry<float> scannerVolume { get; private set; }
        public static ConfigEntry<float> scannerScale { get; private set; }
        public static ConfigEntry<float> scannerArmDrop { get; private set; }
        public static ConfigEntry<bool> scannerTwoHanded { get; private set; }
        public static ConfigEntry<float> scannerDotLight { get; private set; }
        public static ConfigEntry<float> scannerDotLightRange { get; private set; }
        public static ConfigEntry<bool> scannerFirstPerson { get; private set; }
        public static ConfigEntry<float> scannerFpRight { get; private set; }
        public static ConfigEntry<float> scannerFpUp { get; private set; }
        public static ConfigEntry<float> scannerFpForward { get; private set; }
        public static ConfigEntry<float> scannerFpSize { get; private set; }
        public static ConfigEntry<float> scannerFpTilt { get; private set; }

        // first-person scanner placement: right/up/forward in camera space (metres)
        public static Vector3 scannerFirstPersonOffset
        {
            // Built anew on every read, so it always reflects the current three config values;
            // with the defaults it is (0.2, -0.22, 0.42).
            get { return new Vector3(scannerFpRight.Value, scannerFpUp.Value, scannerFpForward.Value); }
        }

        // extra offsets (metres): nudge the barrel and the support hand into place
        public static Vector3 scannerHandOffset = new Vector3(0f, -0.02f, 0.06f);
        /// <summary>
        /// Like scannerHandOffset, this is a plain mutable field rather than a ConfigEntry, so it
        /// never appears in the config file and starts from this value on every launch.
        /// </summary>
        public static Vector3 scannerSupportOffset = new Vector3(-0.035f, -0.07f, -0.01f);
        public static ConfigEntry<float> spawnSoundVolume { get; private set; }
        public static ConfigEntry<bool> spawnSoundNormalize { get; private set; }
        public static ConfigEntry<float> spawnSoundRange { get; private set; }
        public static ConfigEntry<float> spawnSoundCooldown { get; private set; }

        /// <summary>
        /// Config.Bind returns the value already saved under the same section and key, or creates
        /// the entry with the default shown. Renaming a section or key therefore starts a fresh
        /// entry at its default, and the old saved value is not carried over.
        /// </summary>
        private void InitConfig()
        {
            // The default is a single suit name; listing vanilla suit names here, as the
            // description suggests, turns those suits into this model too.
            twilightSuits = Config.Bind("Suits", "Twilight suits", "Twilight",
                "Comma separated suit names that turn into Twilight. " +
                "Vanilla names: Default, Orange suit, Green suit, Hazard suit, Pajama suit");
            trixieSuits = Config.Bind("Suits", "Trixie suits", "Trixie V2",
                "Comma separated suit names that turn into Trixie.");
            mcqueenSuits = Config.Bind("Suits", "Mejiro McQueen suits", "Mejiro McQueen",
                "Comma separated suit names that turn into Mejiro McQueen.");
            burntrapSuits = Config.Bind("Suits", "Burntrap suits", "Burntrap",
                "Comma separated suit names that turn into Burntrap.");
            burntrapEyeColor = Config.Bind("Burntrap", "Eye colour", "#B000FF",
                "Hex colour of Burntrap's eye glow.");
            burntrapEyeGlow = Config.Bind("Burntrap", "Eye glow", 0.6f,
                "Eye glow brightness. Around 1 or higher washes out to white in dark " +
                "areas; 0.3 to 0.8 keeps the colour.");
            burntrapEyeTint = Config.Bind("Burntrap", "Eye tint", 0.5f,
                "How much the eye colour also tints the non-glowing part of the eyes. " +
                "0 = none, 1 = full.");
            skullKidSuits = Config.Bind("Suits", "Skull Kid suits", "Skull Kid",
                "Comma separated suit names that turn into Skull Kid.");
            noelleSuits = Config.Bind("Suits", "Noelle suits", "Noelle V2",
                "Comma separated suit names that turn into Noelle.");
            smackoSuits = Config.Bind("Suits", "Smacko suits", "Smacko",
                "Comma separated suit names that turn into Smacko.");
            lindverneSuits = Config.Bind("Suits", "Lindverne suits", "Lindverne",
                "Comma separated suit names that turn into Lindverne.");
            phoenixSuits = Config.Bind("Suits", "Phoenix suits", "Phoenix",
                "Comma separated suit names that turn into Phoenix.");
            shunguangSuits = Config.Bind("Suits", "Ye Shunguang suits", "Ye Shunguang",
                "Comma separated suit names that turn into Ye Shunguang.");
            idleMotion = Config.Bind("Animation", "Tail and ear animation", true,
                "Tails sway and wag now and then, ears twitch (Noelle, Lindverne, Ye Shunguang).");
            blinking = Config.Bind("Animation", "Blinking", true,
                "Random blinking (Noelle, Lindverne, Mejiro McQueen, Trixie V2, Phoenix, Ye Shunguang).");
            eyeTracking = Config.Bind("Animation", "Eyes follow players", true,
                "Head (and eyes, where the model has eye bones) turn towards the nearest enemy or other player in front of the model. " +
                "All models; eyes on Lindverne, Burntrap, Mejiro McQueen, Trixie V2, Phoenix and Ye Shunguang.");
            mouthSensitivity = Config.Bind("Animation", "Mouth sensitivity", 10f,
                "How wide mouths open for your voice (Noelle, Lindverne, Trixie V2, Phoenix, Ye Shunguang). 5 = subtle, 20 = wide open. 0 turns it off.");
            tailAlert = Config.Bind("Animation", "Tails react to enemies", true,
                "Tails lift up and go stiff when a living enemy is nearby (Noelle, Lindverne, Ye Shunguang).");
            alertDistance = Config.Bind("Animation", "Enemy alert distance", 7f,
                "How close (horizontally) an enemy has to be for the tails to react, in body heights of the model (7 = about 11 m for a player-sized model). Same value as Alert Distance in TailPreview.");
            alertHeight = Config.Bind("Animation", "Enemy alert height", 0.55f,
                "How far above or below the player's feet an enemy can be and still count, in body heights (keeps enemies on other floors out). Same value as Alert Height in TailPreview.");
            // The spawn sound options are spread through the method but share the "Spawn sounds"
            // section, so the order of these calls does not change where they are stored.
            spawnSounds = Config.Bind("Spawn sounds", "Enabled", true,
                "Play a sound from a player when one of the pack's models appears on them. Files go in sounds/<Model>/spawn/ next to ValdeVan.dll (e.g. sounds/Phoenix/spawn/hello.ogg); with several files one is picked at random.");
            deathSounds = Config.Bind("Spawn sounds", "Death sounds", true,
                "Play a sound where a player wearing one of the pack's models dies. Files go in sounds/<Model>/death/ (e.g. sounds/Phoenix/death/scream.ogg); with several files one is picked at random.");

            // ScannerManager is added in Awake whatever this value holds.
            scannerEnabled = Config.Bind("Barcode scanner", "Enabled", true,
                "Tower Unite barcode scanner: equip key to take it out, left mouse to scan.");
            scannerKey = Config.Bind("Barcode scanner", "Equip key", "Backslash",
                "Key that takes the scanner out / puts it away (Unity Input System key name: " +
                "Backslash, B, F, Digit5, Numpad0 ...). Restart after changing.");
            scannerRange = Config.Bind("Barcode scanner", "Laser range", 30f, "How far the laser reaches, in metres.");
            scannerLaserTime = Config.Bind("Barcode scanner", "Laser time", 0.6f, "How long each scan's laser line lingers while it fades out, in seconds.");
            scannerCooldown = Config.Bind("Barcode scanner", "Scan cooldown", 0.5f, "Seconds between scans.");
            scannerLaserWidth = Config.Bind("Barcode scanner", "Laser width", 0.012f, "Laser thickness in metres.");
            scannerDotTime = Config.Bind("Barcode scanner", "Dot fade time", 1f, "How long the red dot stays on what you scanned before it fades out.");
            scannerDotSize = Config.Bind("Barcode scanner", "Dot size", 0.06f, "Size of the red dot in metres.");
            scannerVolume = Config.Bind("Barcode scanner", "Beep volume", 0.8f, "0 to 1.");
            scannerScale = Config.Bind("Barcode scanner", "Scanner size", 1f,
                "Size of the scanner (1 = Tower Unite size, about 37 cm tall, then scaled with " +
                "the model holding it, which ModelReplacementAPI scales to the player).");
            scannerDotLight = Config.Bind("Barcode scanner", "Dot light", 60f,
                "Brightness of the red light where the laser hits, in lumens (0 = no light, just the dot). Fades out with the dot.");
            scannerDotLightRange = Config.Bind("Barcode scanner", "Dot light range", 1.5f,
                "How far the red light reaches, in metres.");
            scannerTwoHanded = Config.Bind("Barcode scanner", "Two-handed grip", true,
                "Left hand supports the scanner under the right hand (off = left arm stays in its normal pose).");
            scannerFirstPerson = Config.Bind("Barcode scanner", "First person view", true,
                "In first person you see your scanner fixed on screen (like a held item) instead of the one in your model's hand. " +
                "Other players always see it in your hand.");
            // The three first-person position entries are combined by scannerFirstPersonOffset
            // into one camera-space vector.
            scannerFpRight = Config.Bind("Barcode scanner", "First person right", 0.2f,
                "First-person scanner position: metres to the right of the camera (negative = left).");
            scannerFpUp = Config.Bind("Barcode scanner", "First person up", -0.22f,
                "First-person scanner position: metres up from the camera (negative = down).");
            scannerFpForward = Config.Bind("Barcode scanner", "First person forward", 0.42f,
                "First-person scanner position: metres in front of the camera.");
            scannerFpSize = Config.Bind("Barcode scanner", "First person size", 0.6f,
                "Size of the first-person scanner (1 = real Tower Unite size, about 37 cm tall).");
            scannerFpTilt = Config.Bind("Barcode scanner", "First person tilt", 4f,
                "Degrees the first-person scanner is tilted up toward the crosshair (0 = pointing straight ahead).");
            scannerArmDrop = Config.Bind("Barcode scanner", "Arm angle", 8f,
                "Degrees the pointing arm sits below your aim (0 = arm exactly along where you look).");
            soundOcclusion = Config.Bind("Spawn sounds", "Muffle behind walls", true,
                "Spawn and death sounds get muffled when there's a wall between you and them, like voices.");
            // This is the only entry given an AcceptableValueRange, which makes BepInEx clamp it,
            // so a value of 6 in the file is read as 4. The other numeric entries take whatever
            // value the file holds.
            spawnSoundVolume = Config.Bind("Spawn sounds", "Loudness", 2f,
                new ConfigDescription("Spawn and death sound loudness. 1 = the file as is (after normalizing), above 1 = boosted.",
                    new AcceptableValueRange<float>(0f, 4f)));
            spawnSoundNormalize = Config.Bind("Spawn sounds", "Normalize", true,
                "Bring every sound file up to full level when loading, so quiet files aren't quieter than loud ones. Restart after changing.");
            spawnSoundRange = Config.Bind("Spawn sounds", "Range", 30f,
                "How far away (metres) other players can still hear spawn and death sounds.");
            spawnSoundCooldown = Config.Bind("Spawn sounds", "Cooldown", 5f,
                "Seconds before the same player can play a spawn sound again (stops repeats when the model is rebuilt).");
        }

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else because PopulateAssets and Register both write to Log.
            Log = Logger;
            InitConfig();
            Assets.PopulateAssets();

            // Without bundles the method returns here, so no suit is registered, no sounds load,
            // the watcher object is never created and no Harmony patches are applied.
            if (Assets.Bundles.Count == 0)
            {
                Log.LogError("No asset bundles loaded; no models registered.");
                return;
            }

            // Each replacement type gets the suits named in its own config entry. A name that
            // appears in two lists is registered twice, once for each type.
            Register(twilightSuits.Value, typeof(MRTWILIGHT));
            Register(trixieSuits.Value, typeof(MRTRIXIEMODEL));
            Register(mcqueenSuits.Value, typeof(MRMEJIROMCQUEEN));
            Register(burntrapSuits.Value, typeof(MRBURNTRAP));
            Register(skullKidSuits.Value, typeof(MRSKULLKID));
            Register(noelleSuits.Value, typeof(MRNOELLE));
            Register(smackoSuits.Value, typeof(MRSMACKO));
            Register(lindverneSuits.Value, typeof(MRLINDVERNE));
            Register(phoenixSuits.Value, typeof(MRPHOENIX));
            Register(shunguangSuits.Value, typeof(MRYESHUNGUANG));

            // spawn sounds: load clips from the sounds folder next to the dll
            // (add sounds later, restart), plus per-model choice configs
            SpawnSounds.Load(SpawnSounds.FindFolder(Path.GetDirectoryName(Info.Location)));
            // Binds the per-model sound choices into the same config file after the clips have
            // been loaded.
            SpawnSounds.BindChoices(Config);

            // watches for the pack's models dying and plays the matching death sound,
            // and also hosts the barcode scanner
            var watcherGo = new GameObject("valdevan death watcher");
            // Keeps the host object alive across scene loads, so both components outlive the scene
            // that was active at startup.
            Object.DontDestroyOnLoad(watcherGo);
            // HideAndDontSave hides the object from the hierarchy and keeps Unity from saving it
            // or unloading it as unused.
            watcherGo.hideFlags = HideFlags.HideAndDontSave;
            watcherGo.AddComponent<DeathWatcher>();
            // Both components live on the same object and share its lifetime.
            watcherGo.AddComponent<ScannerManager>();

            // PatchAll applies every Harmony patch class in this assembly. It runs last, so the
            // patches take effect after config, suit registration and the watcher are set up.
            new Harmony("com.dorvevia.valdevan").PatchAll();
            Log.LogInfo("valdevan 0.13.2 loaded");
        }

        /// <summary>
        /// Splits on commas, trims each piece and skips empty ones. For example, " Default, Orange
        /// suit,," registers "Default" and "Orange suit" and ignores the two empty pieces at the
        /// end.
        /// </summary>
        private static void Register(string suitList, System.Type replacement)
        {
            foreach (string raw in suitList.Split(','))
            {
                string suit = raw.Trim();
                if (suit.Length == 0) continue;
                ModelReplacementAPI.RegisterSuitModelReplacement(suit, replacement);
                Log.LogInfo(replacement.Name + " -> suit \"" + suit + "\"");
            }
        }
    }
}
