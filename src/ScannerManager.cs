using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeVan
{
    // The barcode scanner: an item the player is HOLDING while their hands are otherwise empty. The
    // configured key equips it / puts it away; a left click fires a short red beam down the crosshair,
    // with a beep and a glowing dot where it lands.
    // Everyone sees it in the holder's hands, posed on the model's arms (two-handed where the model
    // has the bones for it), carried at Plugin.scannerScale. It is put away when you die or pick up
    // an item.
    [DefaultExecutionOrder(1100)]
    public class ScannerManager : MonoBehaviour
    {
        public static ScannerManager Instance { get; private set; }
        private class State
        {
            public bool equipped;
            public GameObject world;
            public GameObject firstPerson;
            public Transform worldTip;       // LaserOrigin of the world model
            public Transform fpTip;          // and of the first-person one - a clone has its own
            public Renderer[] worldRenderers; // cached for the shadow flip - GetComponentsInChildren per LateUpdate is garbage
            public bool loggedError;
            public bool gamePose = false;
            public float lastScan = -10f;
        }
        // keyed by the player object; destroyed players are dropped in LateUpdate
        private readonly Dictionary<PlayerControllerB, State> states = new Dictionary<PlayerControllerB, State>();

        private GameObject prefab;
        private bool prefabLooked;
        private AudioClip beep;
        private Material laserMat;
        private Material dotMat;
        private Key equipKey = Key.Backslash;
        private float nextResend = 0f;   // state resend for players who join later

        private void Awake()
        {
            Instance = this;
            // The key name is matched ignoring case; an unknown name falls back to Backslash.
            if (!Enum.TryParse<Key>(Plugin.scannerKey.Value, true, out equipKey))
            {
                equipKey = Key.Backslash;
            }
            string beepFolder = System.IO.Path.Combine(SpawnSounds.Folder ?? "", "scanner");
            if (System.IO.Directory.Exists(beepFolder))
            {
                foreach (string file in System.IO.Directory.GetFiles(beepFolder))
                {
                    string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                    AudioType type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.UNKNOWN;
                    if (type != AudioType.UNKNOWN)
                    {
                        // The first file with a known extension that loads becomes the beep, and
                        // the remaining files are not read.
                        beep = SpawnSounds.LoadClip(file, type);
                        if (beep != null)
                        {
                            Plugin.Log.LogInfo($"Scanner: beep from {file}");
                            break;
                        }
                    }
                }
            }
            if (beep == null)
            {
                beep = EmbeddedBeep();
                if (beep != null)
                {
                    Plugin.Log.LogInfo("Scanner: using the built-in beep");
                }
            }
            if (beep == null)
            {
                Plugin.Log.LogWarning($"Scanner: no beep sound (none in {beepFolder}, no embedded one)");
            }
        }

        // The built-in beep: the embedded 16-bit WAV read into an AudioClip, used when the scanner
        // folder holds no usable sound.
        private static AudioClip EmbeddedBeep()
        {
            try
            {
                using (System.IO.Stream stream = typeof(ScannerManager).Assembly.GetManifestResourceStream("ValdeVan.scannerbeep.wav"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    using (var memory = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(memory);
                        byte[] wav = memory.ToArray();
                        // These fixed offsets assume the canonical WAVE header with the fmt chunk
                        // first: channel count at 22, sample rate at 24, bits per sample at 34.
                        int channels = BitConverter.ToInt16(wav, 22);
                        int sampleRate = BitConverter.ToInt32(wav, 24);
                        int bits = BitConverter.ToInt16(wav, 34);
                        // The walk starts at 12, past "RIFF", the file size and "WAVE", and steps
                        // chunk by chunk until it finds "data".
                        int pos = 12, dataOffset = -1, dataLength = 0;
                        while (pos + 8 <= wav.Length)
                        {
                            string id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                            int size = BitConverter.ToInt32(wav, pos + 4);
                            if (id == "data")
                            {
                                dataOffset = pos + 8;
                                // A data size larger than the file holds is cut to the bytes
                                // actually present.
                                dataLength = Math.Min(size, wav.Length - dataOffset);
                                break;
                            }
                            // Chunks are padded to an even length, so an odd size skips one extra
                            // byte: a 9-byte chunk advances 8 + 9 + 1 = 18.
                            pos += 8 + size + (size & 1);
                        }
                        // Only 16-bit samples are converted. Any other depth, or no data chunk,
                        // gives null, and Awake then logs that there is no beep.
                        if (dataOffset < 0 || bits != 16)
                        {
                            return null;
                        }
                        // This counts 16-bit samples over all channels interleaved: 88200 data
                        // bytes give 44100 samples.
                        int sampleCount = dataLength / 2;
                        var samples = new float[sampleCount];
                        for (int i = 0; i < sampleCount; i++)
                        {
                            // Dividing by 32768 maps -32768..32767 into -1 up to just under 1.
                            samples[i] = BitConverter.ToInt16(wav, dataOffset + i * 2) / 32768f;
                        }
                        // AudioClip.Create wants the length per channel, hence sampleCount / channels:
                        // 44100 stereo samples make a 22050-sample clip.
                        AudioClip clip = AudioClip.Create("BarcodeScanner beep", sampleCount / channels, channels, sampleRate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Scanner: embedded beep failed: {ex.Message}");
                return null;
            }
        }

        private GameObject Prefab()
        {
            if (!prefabLooked)
            {
                // The flag is set before loading, so a missing model is looked up once rather than
                // on every equip.
                prefabLooked = true;
                prefab = Assets.LoadModel("BarcodeScanner");
            }
            return prefab;
        }

        private Material Unlit(Color c)
        {
            Shader shader = Shader.Find("HDRP/Unlit");
            // Sprites/Default is used where HDRP/Unlit isn't found. The color is set both ways
            // because the HDRP unlit shader reads _UnlitColor.
            Material m = new Material(shader != null ? shader : Shader.Find("Sprites/Default"));
            if (m.HasProperty("_UnlitColor")) { m.SetColor("_UnlitColor", c); }
            m.color = c;
            return m;
        }

        private static bool IsLocal(PlayerControllerB p)
        {
            // Without a network manager, no player counts as local.
            return GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == p;
        }

        private void Update()
        {
            ScannerNet.EnsureRegistered();
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || !Plugin.scannerEnabled.Value)
            {
                return;
            }
            State st = Get(me);
            if (st.equipped && (me.isPlayerDead || me.currentlyHeldObjectServer != null))
            {
                // Putting the scanner away on death or pickup is sent, so other players drop it
                // too.
                SetEquipped(me, false, true);
            }
            bool busy = me.isTypingChat || me.inTerminalMenu || me.inSpecialInteractAnimation || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen) || me.isPlayerDead;
            Keyboard kb = Keyboard.current;
            if (!busy && kb != null && kb[equipKey].wasPressedThisFrame && me.currentlyHeldObjectServer == null)
            {
                SetEquipped(me, !st.equipped, true);
            }
            Mouse mouse = Mouse.current;
            // lastScan starts at -10, so the first click fires at once for any cooldown up to 10
            // seconds.
            if (st.equipped && !busy && mouse != null && mouse.leftButton.wasPressedThisFrame
                && Time.time - st.lastScan >= Plugin.scannerCooldown.Value)
            {
                st.lastScan = Time.time;
                Scan(me);
            }
            // resend so anyone who joined later catches up
            if (st.equipped && Time.time > nextResend)
            {
                // While equipped, a repeat equip goes out every 5 seconds so that players who
                // joined later see the scanner.
                nextResend = Time.time + 5f;
                ScannerNet.SendEquip(me, true);
            }
        }

        // --- state -----------------------------------------------------------

        private State Get(PlayerControllerB p)
        {
            if (!states.TryGetValue(p, out State st))
            {
                states[p] = st = new State();
            }
            return st;
        }

        public void SetEquipped(PlayerControllerB p, bool on, bool send)
        {
            State st = Get(p);
            // Returning when nothing changes keeps the periodic resends and remote equips from
            // spawning another copy.
            if (st.equipped == on)
            {
                return;
            }
            st.equipped = on;
            if (on)
            {
                GameObject prefab = Prefab();
                if (prefab != null)
                {
                    Vector3 start = p.serverItemHolder != null ? p.serverItemHolder.position : p.transform.position + Vector3.up;
                    st.world = UnityEngine.Object.Instantiate(prefab, start, p.transform.rotation);
                    st.world.name = "BarcodeScanner (" + p.playerUsername + ")";
                    st.world.transform.localScale = Vector3.one * Plugin.scannerScale.Value;
                    // Without a LaserOrigin, the model's root stands in for the tip.
                    st.worldTip = FindDeep(st.world.transform, "LaserOrigin") ?? st.world.transform;
                    st.worldRenderers = st.world.GetComponentsInChildren<Renderer>(true);
                    foreach (Collider c in st.world.GetComponentsInChildren<Collider>(true))
                    {
                        // The colliders are removed so the scanner blocks nothing. It isn't
                        // parented under the player, so AimPoint's self check wouldn't skip it.
                        UnityEngine.Object.Destroy(c);
                    }
                    // the first-person copy, for the local player only, everything shadowless:
                    if (IsLocal(p))
                    {
                        st.firstPerson = UnityEngine.Object.Instantiate(prefab);
                        st.firstPerson.name = "BarcodeScanner (first person)";
                        st.firstPerson.transform.localScale = Vector3.one * Plugin.scannerScale.Value;
                        st.fpTip = FindDeep(st.firstPerson.transform, "LaserOrigin") ?? st.firstPerson.transform;
                        foreach (Collider c in st.firstPerson.GetComponentsInChildren<Collider>(true))
                        {
                            UnityEngine.Object.Destroy(c);
                        }
                        foreach (Renderer r in st.firstPerson.GetComponentsInChildren<Renderer>(true))
                        {
                            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        }
                    }
                }
                if (laserMat == null)
                {
                    laserMat = Unlit(new Color(1f, 0.05f, 0.05f, 1f));
                    dotMat = Unlit(new Color(1f, 0.1f, 0.1f, 1f));
                }
            }
            else
            {
                // The holding pose is released before the objects are destroyed.
                SetGamePose(p, st, false);
                if (st.world != null) { UnityEngine.Object.Destroy(st.world); }
                if (st.firstPerson != null) { UnityEngine.Object.Destroy(st.firstPerson); }
                st.world = st.firstPerson = null;
            }
            if (send)
            {
                ScannerNet.SendEquip(p, on);
            }
        }

        // --- the beam --------------------------------------------------------

        private void Scan(PlayerControllerB me)
        {
            float range = Plugin.scannerRange.Value;
            Vector3 end = AimPoint(me, range, out bool hit, out Vector3 normal);
            // the dot sits a hair off the wall, so it isn't z-fighting the paint
            if (hit)
            {
                end += normal * 0.01f;
            }
            // The scan is shown locally first, then sent.
            ShowScan(me, end, hit);
            ScannerNet.SendScan(me, end, hit);
        }

        // Where the local player's crosshair runs: the first thing along the camera's forward ray
        // that is not themself - level geometry, players, enemies - else the end of the line.
        private static Vector3 AimPoint(PlayerControllerB p, float range, out bool hit, out Vector3 normal)
        {
            Transform cam = p.gameplayCamera.transform;
            hit = false;
            normal = Vector3.zero;
            // With no round running, every layer is tested.
            int mask = StartOfRound.Instance != null ? (StartOfRound.Instance.collidersAndRoomMaskAndDefault | StartOfRound.Instance.playersMask | (1 << LayerMask.NameToLayer("Enemies"))) : ~0;
            RaycastHit[] coll = Physics.RaycastAll(cam.position, cam.forward, range, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // first foreign hit is taken.
            Array.Sort(coll, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit c in coll)
            {
                // Hits on the player's own colliders are skipped so the ray doesn't stop inside
                // the shooter.
                if (!c.collider.transform.IsChildOf(p.transform))
                {
                    hit = true;
                    normal = c.normal;
                    return c.point;
                }
            }
            return cam.position + cam.forward * range;
        }

        // What to point the arm at - the crosshair point, but never nearer than 1.5 ahead of the
        // camera, so a wall right in front doesn't bend the arm back toward the shoulder.
        private static Vector3 PointTarget(PlayerControllerB p)
        {
            Transform cam = p.gameplayCamera.transform;
            Vector3 end = AimPoint(p, Plugin.scannerRange.Value, out _, out _);
            // The dot product measures distance along the view: a wall 0.4 ahead gives a target
            // 1.5 ahead instead.
            return Vector3.Dot(end - cam.position, cam.forward) < 1.5f
                ? cam.position + cam.forward * 1.5f
                : end;
        }

        // --- shared by you and everyone else ---------------------------------

        public void ShowScan(PlayerControllerB p, Vector3 end, bool hit)
        {
            State st = Get(p);
            if (!st.equipped)
            {
                // A scan can arrive for a player not yet equipped here. That player is equipped
                // locally, without sending anything back.
                SetEquipped(p, true, false);
            }
            if (laserMat == null)
            {
                laserMat = Unlit(new Color(1f, 0.05f, 0.05f, 1f));
                dotMat = Unlit(new Color(1f, 0.1f, 0.1f, 1f));
            }
            // the beam starts at the tip of whichever copy is showing
            Transform firstTip = st.firstPerson != null && st.firstPerson.activeSelf ? st.fpTip : st.worldTip;
            // With no tip at all, the beam starts 0.2 below the player's camera.
            Vector3 start = firstTip != null ? firstTip.position : p.gameplayCamera.transform.position - p.gameplayCamera.transform.up * 0.2f;
            GameObject line = new GameObject("BarcodeScanner laser");
            LineRenderer lr = line.AddComponent<LineRenderer>();
            // Each beam gets its own copy of the material, leaving laserMat and the other beams
            // untouched.
            lr.material = new Material(laserMat);
            lr.positionCount = 2;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
            lr.widthMultiplier = Plugin.scannerLaserWidth.Value;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            FadeLaser fade = line.AddComponent<FadeLaser>();
            fade.life = Plugin.scannerLaserTime.Value;
            fade.width = Plugin.scannerLaserWidth.Value;
            // the beep, from the tip, muffled for others when walls are between them and it
            if (beep != null)
            {
                GameObject bleeper = new GameObject("BarcodeScanner beep");
                bleeper.transform.position = st.worldTip != null ? st.worldTip.position : p.transform.position + Vector3.up * 1.3f;
                AudioSource src = bleeper.AddComponent<AudioSource>();
                src.clip = beep;
                src.volume = Mathf.Clamp01(Plugin.scannerVolume.Value);
                bool self = IsLocal(p);
                // Your own beep plays flat. Others hear it in 3D, fading linearly from full at 1.5
                // to silent at 25.
                src.spatialBlend = self ? 0f : 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1.5f;
                src.maxDistance = 25f;
                src.dopplerLevel = 0f;
                if (p.movementAudio != null)
                {
                    src.outputAudioMixerGroup = p.movementAudio.outputAudioMixerGroup;
                }
                if (Plugin.soundOcclusion.Value && !self)
                {
                    // The filter starts at 20000 Hz, effectively open.
                    bleeper.AddComponent<AudioLowPassFilter>().cutoffFrequency = 20000f;
                    bleeper.AddComponent<OccludeAudio>();
                }
                src.Play();
                // The object outlives the clip by 0.3 s so the sound isn't cut off.
                UnityEngine.Object.Destroy(bleeper, beep.length + 0.3f);
            }
            if (hit)
            {
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                dot.name = "BarcodeScanner dot";
                // The dot loses its collider so later scan rays pass through earlier dots.
                UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                dot.transform.position = end;
                dot.transform.localScale = Vector3.one * Plugin.scannerDotSize.Value;
                Renderer dr = dot.GetComponent<Renderer>();
                dr.material = new Material(dotMat);
                dr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                FadeDot fd = dot.AddComponent<FadeDot>();
                fd.life = Plugin.scannerDotTime.Value;
                // and a red glow around the dot: a small point light just off it, toward the viewer
                if (Plugin.scannerDotLight.Value > 0f)
                {
                    GameObject lightOb = new GameObject("BarcodeScanner dot light");
                    // The light is parented to the dot so it is destroyed along with the dot.
                    lightOb.transform.SetParent(dot.transform, false);
                    // The light sits 0.08 off the surface, toward the scanning player's camera.
                    lightOb.transform.position = end + CameraTowards(p, end) * 0.08f;
                    try
                    {
                        UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd = lightOb.AddHDLight(UnityEngine.Rendering.HighDefinition.HDLightTypeAndShape.Point);
                        hd.SetColor(new Color(1f, 0.08f, 0.05f));
                        hd.SetIntensity(Plugin.scannerDotLight.Value, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
                        hd.SetRange(Plugin.scannerDotLightRange.Value);
                        hd.affectsVolumetric = false;   // no god rays
                        fd.hdLight = hd;
                        fd.lightStart = Plugin.scannerDotLight.Value;
                    }
                    catch (Exception ex)
                    {
                        // a failure here costs the red glow, not the scan
                        Plugin.Log.LogWarning($"Scanner: couldn't make the dot light: {ex.Message}");
                        UnityEngine.Object.Destroy(lightOb);
                    }
                }
            }
        }

        private static Vector3 CameraTowards(PlayerControllerB p, Vector3 point)
        {
            Vector3 d = p.gameplayCamera.transform.position - point;
            // A point on the camera has no direction to it, so up stands in.
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
        }

        // --- the pose ----------------------------------------------------------

        private void LateUpdate()
        {
            List<PlayerControllerB> gone = new List<PlayerControllerB>();
            foreach (KeyValuePair<PlayerControllerB, State> e in states)
            {
                PlayerControllerB p = e.Key;
                State st = e.Value;
                // Unity's null test is also true for a destroyed player, whose entry is then
                // dropped.
                if (p == null)
                {
                    gone.Add(p);
                    continue;
                }
                if (!st.equipped)
                {
                    continue;
                }
                // Remote players who die or leave control lose their scanner locally. Nothing is
                // sent, since SetEquipped is called without send.
                if (!IsLocal(p) && (p.isPlayerDead || !p.isPlayerControlled))
                {
                    SetEquipped(p, false, false);
                    continue;
                }
                // the world model first, at the item holder, before the pose places it:
                if (st.world != null && p.serverItemHolder != null)
                {
                    // The model is placed before the pose so it still follows the player if the
                    // pose throws.
                    st.world.transform.SetPositionAndRotation(p.serverItemHolder.position, Quaternion.LookRotation(p.gameplayCamera.transform.forward, p.transform.up));
                }
                try
                {
                    PoseAndPlace(p, st);
                }
                catch (Exception ex)
                {
                    // This is logged once per player, because it would otherwise repeat every
                    // frame.
                    if (!st.loggedError)
                    {
                        st.loggedError = true;
                        Plugin.Log.LogError($"Scanner: holding pose failed for {p.playerUsername}: {ex}");
                    }
                }
            }
            // Removal waits until after the loop, since the dictionary can't change while it is
            // being enumerated.
            foreach (PlayerControllerB p in gone)
            {
                states.Remove(p);
            }
        }

        private void PoseAndPlace(PlayerControllerB p, State st)
        {
            // This runs in LateUpdate, at execution order 1100, after the animators and after
            // scripts at the default order, so these bone turns override this frame's animation.
            // Without ModelReplacement loaded, resolving its types fails in ModelAnimator, and the
            // vanilla rig is posed instead.
            Animator anim = null;
            try { anim = ModelAnimator(p); } catch (Exception) { }
            // The game's holding animation only serves the vanilla rig; with a replacement
            // humanoid animator it is switched off.
            SetGamePose(p, st, anim == null);
            Arms arms = GetArms(p, anim);
            Vector3 target = PointTarget(p);
            Vector3 shoulder = arms.rUpper != null ? arms.rUpper.position : p.gameplayCamera.transform.position;
            // the aim runs from the shoulder to the target; too close, and the camera's forward stands in:
            Vector3 aimDir = target - shoulder;
            if (aimDir.sqrMagnitude <= 1e-4f) { aimDir = p.gameplayCamera.transform.forward; } else { aimDir = (target - shoulder).normalized; }
            // the arm's aim is DROPPED on purpose, so the scanner is held low out front:
            float drop = Plugin.scannerArmDrop.Value;
            // The drop turns the aim about the horizontal axis across it: a drop of 20 tilts a
            // level aim 20 degrees downward.
            Vector3 leveled = Quaternion.AngleAxis(drop, Vector3.Cross(Vector3.up, aimDir).normalized) * aimDir;
            Transform hand = arms.rHand;
            // point the main arm first, so the hand is read in THIS frame's pose:
            Vector3 heldDir = aimDir;
            if (arms.rUpper != null && arms.rLower != null && hand != null)
            {
                // The upper arm goes first because turning it moves the forearm and hand, so their
                // positions are read after it.
                PointAt(arms.rUpper, arms.rLower.position, leveled);
                PointAt(arms.rLower, hand.position, leveled);
            }
            // The scanner's rotation uses the undropped aim, so it still points at the target
            // while the arm hangs lower.
            Quaternion holdRot = Quaternion.LookRotation(heldDir, p.transform.up);
            // and the hand along the aim:
            if (hand != null && arms.rMid != null)
            {
                PointAt(hand, arms.rMid.position, heldDir);
            }
            // the scanner sits at the hand (or the item holder), offset along the aim and scaled
            // with the model:
            Vector3 from = ItemHolderPos(p, hand);
            float scale = arms.scale;
            // The hand offset is in the scanner's frame and grows with both the model's scale and
            // scannerScale. A model at 2 with scannerScale 0.5 uses the offset exactly as
            // configured.
            Vector3 mainPos = from + holdRot * (Plugin.scannerHandOffset * scale * Plugin.scannerScale.Value);
            // TWO-HANDED, WHERE THE MODEL HAS THE HANDS FOR IT: the off hand reaches to a support
            // point on the scanner, solved two-bone in the arm's own plane, and turns its fingers
            // slightly inward along the aim.
            if (hand != null && Plugin.scannerTwoHanded.Value && arms.lUpper != null && arms.lLower != null && arms.lHand != null)
            {
                Vector3 supportTarget = mainPos + holdRot * (Plugin.scannerSupportOffset * scale * Plugin.scannerScale.Value);
                // the elbow bends down and outward:
                Vector3 pole = -p.transform.up - p.transform.right * 0.6f;
                TwoBoneIK(arms.lUpper, arms.lLower, arms.lHand, supportTarget, pole);
                if (arms.lMid != null)
                {
                    // (0.35, 0, 1) turns the off hand's fingers about 19 degrees off the aim,
                    // toward the scanner's right.
                    PointAt(arms.lHand, arms.lMid.position, holdRot * new Vector3(0.35f, 0f, 1f));
                }
            }
            if (st.world != null)
            {
                // the scanner follows the model's size too
                st.world.transform.localScale = Vector3.one * Plugin.scannerScale.Value * scale;
                st.world.transform.SetPositionAndRotation(mainPos, holdRot);
            }
            // first person: the local player's own view, with the first-person copy switched on
            bool fp = IsLocal(p) && FirstPerson(p) && Plugin.scannerFirstPerson.Value;
            if (st.world != null)
            {
                // In first person the world copy keeps casting its shadow but isn't drawn, which
                // leaves the shadowless first-person copy as the only one seen.
                foreach (Renderer renderer in st.worldRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.shadowCastingMode = fp ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }
            if (st.firstPerson != null)
            {
                st.firstPerson.SetActive(fp);
                if (fp)
                {
                    // The first-person copy hangs off the camera, on the arms' layer, at the
                    // configured offset, turned toward the aim point and tilted.
                    Transform cam = p.gameplayCamera.transform;
                    Transform fpScanner = st.firstPerson.transform;
                    // The copy is parented and relayered only once. SetParent with false keeps its
                    // local values, and those are set just below every frame.
                    if (fpScanner.parent != cam)
                    {
                        fpScanner.SetParent(cam, false);
                        // The copy takes the layer of the player's first-person arms, so it shows
                        // and hides with them.
                        int layer = p.thisPlayerModelArms != null ? p.thisPlayerModelArms.gameObject.layer : cam.gameObject.layer;
                        foreach (Transform t in st.firstPerson.GetComponentsInChildren<Transform>(true))
                        {
                            t.gameObject.layer = layer;
                        }
                    }
                    fpScanner.localPosition = Plugin.scannerFirstPersonOffset;
                    // The aim is worked out in camera space, from the copy's own position to
                    // the target.
                    Vector3 aim = cam.InverseTransformPoint(target) - fpScanner.localPosition;
                    fpScanner.localRotation = Quaternion.LookRotation(aim, Vector3.up) * Quaternion.Euler(-Plugin.scannerFpTilt.Value, 0f, 0f);
                    fpScanner.localScale = Vector3.one * Plugin.scannerFpSize.Value;
                }
            }
        }

        // The two-bone solve, generic over the chain: upper, lower, end; the end is brought to the
        // target (clamped to the chain's reach), the elbow bends toward the pole.
        private static void TwoBoneIK(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
        {
            Vector3 root = upper.position;
            float len1 = (lower.position - root).magnitude, len2 = (hand.position - lower.position).magnitude;
            // A zero-length bone gives no triangle, so the arm is left as animated.
            if (len1 < 1e-4f || len2 < 1e-4f)
            {
                return;
            }
            Vector3 toT = target - root;
            // The distance is kept strictly inside what the two bones can span, so the triangle
            // always exists and h never takes the root of a negative. Bones of 0.3 and 0.25 reach
            // between about 0.051 and 0.549.
            float dist = Mathf.Clamp(toT.magnitude, Mathf.Abs(len1 - len2) + 1e-3f, len1 + len2 - 1e-3f);
            Vector3 d = toT.normalized;
            // This is the law of cosines. a is how far along the root-to-target line the elbow's
            // foot lies, and h is how far the elbow stands off that line. With both bones 0.3 and
            // the target 0.4 away, a = 0.2 and h = sqrt(0.09 - 0.04) ≈ 0.224.
            float a = (len1 * len1 - len2 * len2 + dist * dist) / (2f * dist), h = Mathf.Sqrt(Mathf.Max(0f, len1 * len1 - a * a));
            // Only the part of the pole that lies across the reach line counts. When the pole runs
            // along that line, an axis sideways from world up stands in.
            Vector3 poleDir = pole - d * Vector3.Dot(pole, d);
            if (poleDir.sqrMagnitude < 1e-6f) { poleDir = Vector3.Cross(d, Vector3.up); }
            Vector3 elbow = root + d * a + poleDir.normalized * h;
            PointAt(upper, lower.position, elbow - root);
            // The forearm aims at the clamped reach point rather than the raw target, so a target
            // out of reach leaves the arm straight toward it.
            PointAt(lower, hand.position, root + d * dist - lower.position);
        }

        private static void PointAt(Transform bone, Vector3 childPos, Vector3 dir)
        {
            Vector3 cur = childPos - bone.position;
            // A child sitting on the bone gives no direction to turn from, so the bone is left
            // alone.
            if (cur.sqrMagnitude < 1e-8f)
            {
                return;
            }
            // The correction is applied in world space on top of the current rotation, so whatever
            // twist the animation gave the bone is kept.
            bone.rotation = Quaternion.FromToRotation(cur, dir) * bone.rotation;
        }

        // the API's own view state when it is there; otherwise, or when the API is missing, the
        // player model's render mode decides
        private static bool viewStateBroken = false;
        private static bool FirstPerson(PlayerControllerB p)
        {
            if (!IsLocal(p))
            {
                return false;
            }
            // After one failure the API is never asked again, and the render-mode check decides
            // from then on.
            if (!viewStateBroken)
            {
                try
                {
                    int vs = ApiViewState(p);
                    if (vs >= 0)
                    {
                        return vs == 2;
                    }
                }
                catch (Exception) { viewStateBroken = true; }
            }
            // The local body drawn only as a shadow is taken as first person. With no model at
            // all, it also counts as first person.
            return p.thisPlayerModel != null ? p.thisPlayerModel.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : true;
        }

        /// <summary>
        /// Kept out of line so that, without ModelReplacement loaded, the failure to resolve its
        /// types surfaces when this method is called, inside FirstPerson's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ApiViewState(PlayerControllerB p)
        {
            ModelReplacement.ViewStateManager vsm = p.GetComponent<ModelReplacement.ViewStateManager>();
            if (vsm == null)
            {
                return -1;
            }
            ModelReplacement.ViewState v = vsm.GetViewState();
            // 2 means first person, 1 any other view, and -1 no answer; on -1, FirstPerson falls
            // through to the render-mode check.
            return v == ModelReplacement.ViewState.FirstPerson ? 2 : v == ModelReplacement.ViewState.None ? -1 : 1;
        }

        // start/stop the game's holding animation, and remember that WE set it (the game keeps it on
        // itself while a real item is held)
        private static void SetGamePose(PlayerControllerB p, State st, bool on)
        {
            if (st.gamePose == on || p.playerBodyAnimator == null)
            {
                return;
            }
            // The flag is recorded even when the animator is then left alone, so putting the
            // scanner away while a real item is held doesn't clear the game's own Grab bools.
            st.gamePose = on;
            if (!on && p.isHoldingObject)
            {
                return;
            }
            p.playerBodyAnimator.SetBool("Grab", on);
            p.playerBodyAnimator.SetBool("GrabValidated", on);
        }

        private static Vector3 ItemHolderPos(PlayerControllerB p, Transform hand)
        {
            if (hand != null)
            {
                return hand.position;
            }
            // With neither a hand nor an item holder, the position falls back to 1.2 above the
            // player's origin.
            return p.serverItemHolder != null ? p.serverItemHolder.position : p.transform.position + Vector3.up * 1.2f;
        }

        private struct Arms
        {
            public Transform rUpper, rLower, rHand, rMid, lUpper, lLower, lHand, lMid;
            public float scale;          // the model's scale; normal = 1
        }

        // The arm bones: a replacement model's humanoid animator when there is one, else the
        // vanilla rig's named bones.
        private static Arms GetArms(PlayerControllerB p, Animator anim)
        {
            Arms arms = new Arms { scale = 1f };
            if (anim != null)
            {
                arms.rUpper = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                arms.rLower = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                arms.rHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
                arms.rMid = anim.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
                arms.lUpper = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                arms.lLower = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                arms.lHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                arms.lMid = anim.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
                // Scale comes from the animator's world y scale. The vanilla rig keeps 1 and has
                // no middle-finger bones, so its hands are not turned.
                arms.scale = anim.transform.lossyScale.y;
                return arms;
            }
            Transform body = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
            arms.rUpper = FindDeep(body, "arm.R_upper");
            arms.rLower = FindDeep(body, "arm.R_lower");
            arms.rHand = FindDeep(body, "hand.R");
            arms.lUpper = FindDeep(body, "arm.L_upper");
            arms.lLower = FindDeep(body, "arm.L_lower");
            arms.lHand = FindDeep(body, "hand.L");
            return arms;
        }

        // The replacement model's humanoid animator, or null when there is none. Kept out of line,
        // as ApiViewState is, so a missing ModelReplacement fails at its call, inside the try there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Animator ModelAnimator(PlayerControllerB p)
        {
            ModelReplacement.BodyReplacementBase body = p.GetComponent<ModelReplacement.BodyReplacementBase>();
            if (body == null || body.replacementModel == null)
            {
                return null;
            }
            Animator anim = body.replacementModel.GetComponentInChildren<Animator>();
            // Only a humanoid animator can answer GetBoneTransform.
            return anim != null && anim.isHuman ? anim : null;
        }

        private static UnityEngine.Rendering.ShadowCastingMode ModelShadowMode(PlayerControllerB p, Animator anim)
        {
            if (anim != null)
            {
                SkinnedMeshRenderer smr = anim.GetComponentInChildren<SkinnedMeshRenderer>();
                if (smr != null)
                {
                    return smr.shadowCastingMode;
                }
            }
            if (p.thisPlayerModel != null)
            {
                return p.thisPlayerModel.shadowCastingMode;
            }
            return IsLocal(p) ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            // The search is depth-first and includes t itself. The first match wins, and null
            // comes back when none matches.
            if (t.name == name)
            {
                return t;
            }
            foreach (Transform child in t)
            {
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
