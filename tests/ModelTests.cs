/*
 * Drives the plugin through a simulated lobby. Each test calls Start for a fresh round, puts
 * players into suits with Dress, and advances the engine with Run or frame by frame with
 * EngineLoop.Step. It then reads bones, blend shape weights, material values and the log. Config
 * entries on Plugin are changed in place to switch features off or retune them, and later Dress
 * calls show the effect; expected distances and angles follow from positions measured from the
 * origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JigglePhysics;
using ModelReplacement;
using UnityEngine;
using Xunit;
using static ValdeVan.Tests.Host;

namespace ValdeVan.Tests;

// Jobs 2 to 9: the models and their scripts, through Plugin, a suit and the model's own scripts.
public class ModelTests
{
    [Fact]
    public void Each_configured_suit_turns_its_player_into_that_model_with_its_scripts()
    {
        Start();
        // Later checks read only Log[mark..], so warnings and errors from startup are not counted
        // against the suits.
        int mark = Log.Length;
        // Enabled script names are listed in component order, since Assert.Equal compares the
        // sequences in order.
        var models = new (string suit, Type type, string prefab, string[] scripts)[]
        {
            ("Twilight", typeof(MRTWILIGHT), "Twilight", new[] { "EyeLook" }),
            ("Trixie V2", typeof(MRTRIXIEMODEL), "TrixieV2", new[] { "EyeLook", "Blink", "VoiceMouth" }),
            ("Mejiro McQueen", typeof(MRMEJIROMCQUEEN), "MejiroMcQueen", new[] { "EyeLook", "BoneBlink" }),
            ("Burntrap", typeof(MRBURNTRAP), "SBBurntrap", new[] { "EyeLook" }),
            ("Skull Kid", typeof(MRSKULLKID), "SkullKid", new[] { "EyeLook" }),
            ("Noelle V2", typeof(MRNOELLE), "NoelleDefault", new[] { "IdleMotion", "EyeLook", "VoiceMouth", "Blink" }),
            ("Smacko", typeof(MRSMACKO), "SmackoClassic", new[] { "EyeLook" }),
            ("Lindverne", typeof(MRLINDVERNE), "Lindverne", new[] { "IdleMotion", "EyeLook", "Blink", "VoiceMouth" }),
            ("Phoenix", typeof(MRPHOENIX), "Phoenix", new[] { "EyeLook", "Blink", "VoiceMouth" }),
            ("Ye Shunguang", typeof(MRYESHUNGUANG), "YeShunguang", new[] { "IdleMotion", "EyeLook", "Blink", "VoiceMouth" }),
        };
        foreach (var (suit, type, prefab, scripts) in models)
        {
            BodyReplacementBase body = Dress(1, suit);
            Run(0.1f);
            Assert.IsType(type, body);
            Assert.Equal(prefab + "(Clone)", body.replacementModel.name);
            Assert.Same(Player(1).transform, body.replacementModel.transform.parent);
            Assert.False(Player(1).thisPlayerModel.enabled);
            Assert.Equal(scripts, body.replacementModel.GetComponents<MonoBehaviour>().Where(m => m.enabled).Select(m => m.GetType().Name));
        }
        // Ten changes of suit on player 1 must still leave a single BodyReplacementBase, so each
        // Dress replaces the previous one.
        Assert.Single(Player(1).gameObject.GetComponents<BodyReplacementBase>());
        Assert.DoesNotContain("[Warning", Log[mark..]);
        Assert.DoesNotContain("[Error", Log[mark..]);
    }

    [Fact]
    public void A_broken_jiggle_rig_is_switched_off_and_a_missing_prefab_names_what_the_bundles_hold()
    {
        Start();
        // The rig is broken on the loaded prefab itself, so the next clone carries a null root.
        // The finally block restores it because the Dress after the try block loads the same
        // prefab and must get a working rig.
        JiggleRigBuilder template = Assets.LoadModel("Twilight").GetComponentInChildren<JiggleRigBuilder>();
        Transform root = template.rootTransform;
        template.rootTransform = null;
        try
        {
            Assert.False(Dress(0, "Twilight").replacementModel.GetComponentInChildren<JiggleRigBuilder>().enabled);
            Assert.Contains("[Warning:valdevan] Jiggle rig \"Jiggle Mane\" on Twilight(Clone) is broken (no root bone) - turned off.", Log);
        }
        finally
        {
            template.rootTransform = root;
        }
        Assert.True(Dress(0, "Twilight").replacementModel.GetComponentInChildren<JiggleRigBuilder>().enabled);

        Assert.Null(Assets.LoadModel("Applejack"));
        Assert.Contains("[Error:valdevan] Prefab \"Applejack\" not found in any bundle. The bundles contain: twilight, trixiev2, mejiromcqueen, ", Log);
    }

    [Fact]
    public void Burntrap_eyes_take_the_configured_colour_glow_and_tint_or_stay_for_a_colour_that_is_not_hex()
    {
        Start();
        Material eye = EyeMaterial(Dress(0, "Burntrap").replacementModel);
        ColorUtility.TryParseHtmlString("#B000FF", out Color purple);
        Assert.Equal(purple, eye.GetColor("_EmissiveColorLDR"));
        Assert.Equal(0.6f, eye.GetFloat("_EmissiveIntensity"));
        // Emissive colour is expected to be the linear eye colour times the 0.6 intensity; both
        // sides go through ToString before comparing.
        Assert.Equal((purple.linear * 0.6f).ToString(), eye.GetColor("_EmissiveColor").ToString());
        Assert.Equal(Color.Lerp(Color.white, purple, 0.5f).ToString(), eye.GetColor("_BaseColor").ToString());
        // The "(Instance)" name shows the dressed model got the renderer's own copy, and the next
        // assert shows the prefab's material was left without the colour.
        Assert.Equal("EyePurple (Instance)", eye.name);
        Assert.Equal(default, EyeMaterial(Assets.LoadModel("SBBurntrap")).GetColor("_EmissiveColorLDR"));

        Plugin.burntrapEyeColor.Value = "purple";
        Material plain = EyeMaterial(Dress(0, "Burntrap").replacementModel);
        Assert.Contains("[Warning:valdevan] Burntrap eye colour \"purple\" isn't a valid hex colour", Log);
        Assert.Equal(default, plain.GetColor("_EmissiveColorLDR"));
    }

    /// <summary>
    /// Searches all renderers' shared materials for the first name starting with EyePurple, which
    /// matches both the prefab material and its "(Instance)" copy; First throws when none exists.
    /// </summary>
    private static Material EyeMaterial(GameObject model)
        => model.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials).First(m => m.name.StartsWith("EyePurple"));

    [Fact]
    public void Blinks_close_and_open_the_lid_in_time_and_hold_it_shut_while_dead()
    {
        Start();
        SkinnedMeshRenderer face = Dress(0, "Noelle V2").replacementModel.GetComponentInChildren<SkinnedMeshRenderer>();
        int lid = face.sharedMesh.GetBlendShapeIndex("Blink");
        var weights = new List<float>();
        for (int i = 0; i < 1200; i++)
        {
            EngineLoop.Step(Frame);
            weights.Add(face.GetBlendShapeWeight(lid));
        }
        Assert.Equal(100f, weights.Max());
        // A blink start is a frame whose weight is above zero right after a frame at zero; index 0
        // is skipped because it has no predecessor.
        var starts = Enumerable.Range(1, weights.Count - 1).Where(i => weights[i] > 0f && weights[i - 1] == 0f).ToList();
        // Frame indices times Frame give seconds. The first blink must start within 1 to 4.1 s,
        // starts must lie 0.33 to 6.1 s apart, and each blink must last 0.1 to 0.25 s.
        Assert.InRange(starts[0] * Frame, 1f, 4.1f);
        Assert.All(starts.Zip(starts.Skip(1), (a, b) => (b - a) * Frame), gap => Assert.InRange(gap, 0.33f, 6.1f));
        Assert.All(starts, s => Assert.InRange(weights.Skip(s).TakeWhile(w => w > 0f).Count() * Frame, 0.1f, 0.25f));

        // After death the lid must read fully shut, 100, on every one of the next 600 frames, not
        // just on average.
        Player(0).KillPlayer(Vector3.zero);
        for (int i = 0; i < 600; i++)
        {
            EngineLoop.Step(Frame);
            Assert.Equal(100f, face.GetBlendShapeWeight(lid));
        }
    }

    [Fact]
    public void Blinking_off_adds_none_and_a_missing_shape_turns_blink_off_with_a_warning()
    {
        Start();
        Plugin.blinking.Value = false;
        GameObject model = Dress(0, "Phoenix").replacementModel;
        Assert.Null(model.GetComponent<Blink>());
        Assert.Null(Dress(1, "Mejiro McQueen").replacementModel.GetComponent<BoneBlink>());

        // A Blink added by hand and pointed at a shape the mesh lacks must disable itself and name
        // the shape and model.
        Blink blink = model.AddComponent<Blink>();
        blink.closeShape = "Wink";
        Run(0.1f);
        Assert.False(blink.enabled);
        Assert.Contains("[Warning:valdevan] Blink: no \"Wink\" blendshape on Phoenix(Clone)", Log);
    }

    [Fact]
    public void McQueen_blinks_her_lid_bones_looks_with_the_face_texture_and_triggers_both_corpse_animators()
    {
        Start();
        BodyReplacementBase body = Dress(0, "Mejiro McQueen");
        GameObject model = body.replacementModel;
        Transform lid = Bone(model, "Eye_up_13_L"), eye = Bone(model, "Eye_L");
        float open = lid.localPosition.y, lowest = open;
        Quaternion eyeRest = eye.localRotation;
        Player(1).transform.position = new Vector3(-3f, 0f, 4f);
        for (int i = 0; i < 600; i++)
        {
            EngineLoop.Step(Frame);
            // Keeps the lowest lid height over 600 frames, since the lid is down only during a
            // blink.
            lowest = Math.Min(lowest, lid.localPosition.y);
        }
        Assert.True(lowest < open - 0.005f, "the upper lid came down " + (open - lowest));
        Material face = model.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials).First(m => m.name == "mtl_chr1013_00_face.001 (Instance)");
        // Looking shows as a shift of the face texture's offset, while the eye bone itself stays
        // exactly at its rest rotation.
        Assert.Equal(-0.024f, face.GetTextureOffset("_BaseColorMap").x, 3);
        Assert.True(eye.localRotation == eyeRest);

        Player(0).KillPlayer(Vector3.zero);
        Run(0.5f);
        Transform corpse = body.replacementDeadBody.transform;
        // After death the replacement corpse is expected under the player's dead body, with
        // OnDeath set on its two animators and on none of the live model's.
        Assert.Same(Player(0).deadBody.transform, corpse.parent);
        Assert.True(corpse.Find("pfb_bdy1013_00/Position/Hip").GetComponent<Animator>().GetBool("OnDeath"));
        Assert.True(corpse.Find("pfb_bdy1013_00/Position/Hip/UpBody_Ctrl/Waist/Spine/Chest/Neck/Head").GetComponent<Animator>().GetBool("OnDeath"));
        Assert.DoesNotContain(model.GetComponentsInChildren<Animator>(), a => a.GetBool("OnDeath"));
        Assert.True(lid.localPosition.y < open - 0.005f);
    }

    /// <summary>
    /// Heading about the vertical axis in degrees, from forward: 0 along +z, positive toward +x;
    /// forward (1, 0, 1) gives atan2(1, 1) = 45.
    /// </summary>
    private static float Yaw(Transform t) => Mathf.Atan2(t.forward.x, t.forward.z) * Mathf.Rad2Deg;

    [Fact]
    public void Eyes_and_head_turn_to_a_player_in_view_and_to_an_enemy_before_any_player()
    {
        Start();
        GameObject model = Dress(0, "Lindverne").replacementModel;
        Transform head = Bone(model, "Head"), eye = Bone(model, "Skn_Wis_L_Eye");
        // From the origin, (3, 0, 4) lies atan2(3, 4) ≈ 36.9° to the right. The head is expected
        // to turn only part way, 15 to 30°, and the eye further than the head.
        Player(1).transform.position = new Vector3(3f, 0f, 4f);
        Run(2f);
        Assert.InRange(Yaw(head), 15f, 30f);
        Assert.True(Yaw(eye) > Yaw(head) + 1f);

        // The enemy at (-4, 0, 5), about -38.7°, must win over player 1, who is still in view, and
        // turn head and eyes to the left.
        Lobby.AddEnemy("Bracken", new Vector3(-4f, 0f, 5f));
        Run(2f);
        Assert.InRange(Yaw(head), -30f, -15f);
        Assert.True(Yaw(eye) < Yaw(head) - 1f);
    }

    [Fact]
    public void Nothing_behind_beyond_range_or_dead_is_looked_at_so_only_the_eyes_wander()
    {
        Start();
        GameObject model = Dress(0, "Lindverne").replacementModel;
        Transform head = Bone(model, "Head"), eye = Bone(model, "Skn_Wis_L_Eye");
        // Behind sits at negative z, behind the head's resting heading of 0. Far is √205 ≈ 14.3 m
        // out, Dead is flagged dead and player 1 is killed, so none of them may draw the head.
        Lobby.AddEnemy("Behind", new Vector3(-2f, 0f, -3f));
        Lobby.AddEnemy("Far", new Vector3(-3f, 0f, 14f));
        Lobby.AddEnemy("Dead", new Vector3(-2f, 0f, 3f)).isEnemyDead = true;
        Player(1).transform.position = new Vector3(2f, 0f, 3f);
        Player(1).KillPlayer(Vector3.zero);
        var eyeYaws = new HashSet<int>();
        for (int i = 0; i < 600; i++)
        {
            EngineLoop.Step(Frame);
            Assert.InRange(Yaw(head), -0.01f, 0.01f);
            eyeYaws.Add((int)Math.Round(Yaw(eye)));
        }
        Assert.True(eyeYaws.Count > 2);

        Plugin.eyeTracking.Value = false;
        Assert.Null(Dress(2, "Phoenix").replacementModel.GetComponent<EyeLook>());
    }

    [Fact]
    public void Tails_sway_and_ears_twitch_unless_switched_off()
    {
        Start();
        GameObject model = Dress(0, "Noelle V2").replacementModel;
        Transform tail = Bone(model, "Tail"), tip = Bone(model, "Tail_08");
        Transform[] ears = { Bone(model, "Ear0_L"), Bone(model, "Ear0_R") };
        var tailTurns = new HashSet<int>();
        float earMax = 0f;
        for (int i = 0; i < 720; i++)
        {
            EngineLoop.Step(Frame);
            // Tail yaw is kept in tenths of a degree, so more than ten distinct values means it
            // keeps swaying.
            tailTurns.Add((int)Math.Round(Yaw(tail) * 10f));
            earMax = Math.Max(earMax, ears.Max(e => Quaternion.Angle(Quaternion.identity, e.localRotation)));
        }
        Assert.True(tailTurns.Count > 10);
        Assert.True(Quaternion.Angle(Quaternion.identity, tip.localRotation) > 0.1f);
        Assert.InRange(earMax, 10f, 18.01f);
        Assert.Contains("[Info:valdevan] Tail motion ready on Player0: 1 tail(s), 2 ear(s), body 1.70 m", Log);

        Plugin.idleMotion.Value = false;
        Assert.Null(Dress(1, "Lindverne").replacementModel.GetComponent<IdleMotion>());
    }

    private static float Lift(Transform t) => Quaternion.Angle(Quaternion.identity, t.localRotation);

    [Fact]
    public void A_living_enemy_near_lifts_the_tails_and_the_alert_ends_when_it_dies()
    {
        Start();
        Transform tail = Bone(Dress(0, "Noelle V2").replacementModel, "Tail");
        Run(1f);
        float calm = Lift(tail);
        EnemyAI enemy = Lobby.AddEnemy("Bracken", new Vector3(5f, 0f, 5f));
        Run(1.5f);
        // (5, 0, 5) is √50 ≈ 7.07 m from the origin, logged as 7.1. The range of 11.9 m equals 7
        // body heights of 1.70 m.
        Assert.Contains("[Info:valdevan] Tail alert ON: Bracken 7.1 m away, +0.0 m height (range 11.9 m, band 0.9 m, body 1.70 m)", Log);
        Assert.True(Lift(tail) > calm + 4f, "tail lift " + Lift(tail) + " from " + calm);

        enemy.isEnemyDead = true;
        Run(1f);
        Assert.EndsWith("[Info:valdevan] Tail alert off", Log.TrimEnd());
    }

    [Fact]
    public void Only_enemies_inside_the_distance_and_height_band_in_body_heights_alert_and_only_the_local_player_logs()
    {
        Start();
        Plugin.alertDistance.Value = 3f;
        Dress(0, "Noelle V2");
        Dress(1, "Noelle V2");
        // With 3 body heights the range is 3 × 1.70 = 5.1 m. Above is close but 1.2 m up, outside
        // the 0.9 m band, and Far is √32 ≈ 5.7 m away.
        Lobby.AddEnemy("Above", new Vector3(1f, 1.2f, 1f));
        Lobby.AddEnemy("Far", new Vector3(-4f, 0f, 4f));
        Run(1f);
        Assert.DoesNotContain("Tail alert ON", Log);

        // Near is 0.8 m up, inside the band. Its logged 4.9 m is the level distance √(9 + 15.21) ≈
        // 4.92; counting height would give about 4.98, logged as 5.0.
        Lobby.AddEnemy("Near", new Vector3(-3f, 0.8f, 3.9f));
        Run(1f);
        // Both players wear Noelle V2 and have Near in range, yet only one alert line may appear,
        // from the local player.
        Assert.Single(Log.Split('\n'), l => l.Contains("Tail alert ON"));
        Assert.Contains("Tail alert ON: Near 4.9 m away, +0.8 m height (range 5.1 m, band 0.9 m, body 1.70 m)", Log);
    }

    /// <summary>
    /// A shape name the mesh lacks gives index -1, which GetBlendShapeWeight turns into 0, so a
    /// misspelt name reads as a closed mouth rather than failing.
    /// </summary>
    private static float Weight(GameObject model, string shape)
    {
        SkinnedMeshRenderer r = model.GetComponentInChildren<SkinnedMeshRenderer>();
        return r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex(shape));
    }

    [Fact]
    public void Mouths_open_with_each_players_voice_times_the_sensitivity()
    {
        StartOfRound round = Start();
        GameObject mine = Dress(0, "Noelle V2").replacementModel, theirs = Dress(1, "Ye Shunguang").replacementModel;
        Dissonance.VoicePlayerState me = round.voiceChatModule.FindPlayer("Player0"), them = round.voiceChatModule.FindPlayer("Player1");
        me.IsSpeaking = them.IsSpeaking = true;
        me.Amplitude = 0.05f;
        them.Amplitude = 0.03f;
        Run(1f);
        // At the sensitivity Start leaves, the open shape reads 1000 times the amplitude: 0.05
        // gives 50 and 0.03 gives 30.
        Assert.Equal(50f, Weight(mine, "vrc.v_aa"), 1);
        Assert.Equal(10f, Weight(mine, "vrc.v_oh"), 1);
        Assert.Equal(30f, Weight(theirs, "mouth_a"), 1);
        Assert.Equal(0f, Weight(theirs, "mouth_o"), 1);

        them.IsSpeaking = false;
        Plugin.mouthSensitivity.Value = 0f;
        Run(1f);
        Assert.Equal(0f, Weight(mine, "vrc.v_aa"), 1);
        Assert.Equal(0f, Weight(theirs, "mouth_a"), 1);
    }
}
