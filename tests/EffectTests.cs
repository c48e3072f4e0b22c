/*
 * Checks three hooks of the mod: removing the power jump status effect from a living player owned
 * by this peer leaves a slow fall effect behind; an AudioMan waking routes mod sounds to its
 * master mixer group; and the shader fix swaps mod material shaders for the game's.
 * SlowFallAfterRemoving registers the three status effects it needs, adds and then removes one,
 * and reports whether slow fall remains.
 */
using System.IO;
using System.Linq;
using System.Text;
using DrameVia.Example;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace DrameVia.Tests;

public class EffectTests
{
    /// <summary>
    /// Status effects are looked up by the stable hash of their names, so these values match the
    /// effects registered below.
    /// </summary>
    private static readonly int PowerJump = "SE_PowerJump_bal".GetStableHashCode();
    private static readonly int SlowFall = "SE_PowerJumpSlowFall_bal".GetStableHashCode();
    private static readonly int Other = "SE_Other".GetStableHashCode();

    private static bool SlowFallAfterRemoving(Character character, int effect)
    {
        // Each effect is registered only when its hash finds nothing, so calling this several
        // times in one test adds no duplicates.
        foreach (string name in new[] { "SE_PowerJump_bal", "SE_PowerJumpSlowFall_bal", "SE_Other" })
            if (ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) == null)
            {
                var statusEffect = ScriptableObject.CreateInstance<StatusEffect>();
                statusEffect.name = name;
                ObjectDB.instance.m_StatusEffects.Add(statusEffect);
            }
        character.GetSEMan().AddStatusEffect(effect);
        character.GetSEMan().RemoveStatusEffect(effect, false);
        return character.GetSEMan().HaveStatusEffect(SlowFall);
    }

    [Fact]
    public void PowerJumpEnd_GivesLivingOwnPlayerSlowFall()
    {
        Assert.True(SlowFallAfterRemoving(World.NewPlayer(), PowerJump));
    }

    [Fact]
    public void OtherEffectsCharactersAndTheDead_GetNoSlowFall()
    {
        Assert.False(SlowFallAfterRemoving(World.NewPlayer(), Other));
        var dead = World.NewPlayer();
        dead.SetHealth(0f);
        Assert.False(SlowFallAfterRemoving(dead, PowerJump));
        var remote = World.NewPlayer();
        // Setting the ZDO owner to 1 makes this the test's remote player.
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(1);
        Assert.False(SlowFallAfterRemoving(remote, PowerJump));
        var creature = new GameObject("Greydwarf");
        creature.AddComponent<ZNetView>();
        // A Character that is not a Player must get no slow fall either.
        Assert.False(SlowFallAfterRemoving(creature.AddComponent<Character>(), PowerJump));
    }

    [Fact]
    public void SoundManagerAwake_PutsModSoundsOnTheMasterGroup()
    {
        World.Start();
        // A mod build prefab gets an AudioSource before AudioMan wakes, and the final assert
        // checks its output group.
        var source = Launch.modResourceLoader.buildPrefabs[0].AddComponent<AudioSource>();
        var audio = new GameObject("AudioMan");
        // The object stays inactive until m_masterMixer is set, so that AudioMan's Awake sees the
        // mixer.
        audio.SetActive(false);
        var mixer = audio.AddComponent<AudioMan>().m_masterMixer = new AudioMixer { outputAudioMixerGroup = new AudioMixerGroup() };
        audio.SetActive(true);
        Assert.Same(mixer.outputAudioMixerGroup, source.outputAudioMixerGroup);
    }

    /// <summary>
    /// Builds a text bundle with one path;shader line per name: Bundle("A", "B") reads
    /// Assets/s0.shader;A then Assets/s1.shader;B, so asset s0 holds the first name.
    /// </summary>
    private static AssetBundle Bundle(params string[] shaders) => AssetBundle.LoadFromStream(
        new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", shaders.Select((s, i) => $"Assets/s{i}.shader;{s}")))));

    [Fact]
    public void ShaderFix_GivesModMaterialsTheGameShaders()
    {
        World.Start();
        var game = Bundle("Custom/Piece", "Lux Lit Particles/ Bumped", "Particles/Standard Surface2", "Particles/Standard Unlit2");
        var mod = Bundle("Brivovel/Piece", "Brivovel/ Bumped", "Brivovel/Standard Surface2", "Brivovel/Standard Unlit", "Brivovel/Missing");
        var prefab = World.Prefab("mod_prefab", typeof(MeshRenderer));
        // One material per mod shader, in the bundle's order.
        var materials = mod.LoadAllAssets<Shader>().Select(s => new Material(s)).ToArray();
        prefab.GetComponent<MeshRenderer>().sharedMaterials = materials;
        ShaderReplacment.Replace(prefab);
        // findShader resolves a game shader name to the asset loaded from the game bundle.
        Assert.Same(game.LoadAsset<Shader>("s0"), ShaderReplacment.findShader("Custom/Piece"));
        string log = World.Log(ShaderReplacment.runMaterialFix);
        // The first four mod materials take the game's four shaders in order, so Brivovel/Standard
        // Unlit gets Standard Unlit2; the fifth keeps its own Brivovel/Missing shader, and the log
        // names Custom/Missing.
        Assert.Equal(game.LoadAllAssets<Shader>().Append(mod.LoadAsset<Shader>("s4")), materials.Select(m => m.shader));
        Assert.Contains("Shader not found Custom/Missing", log);
    }
}
