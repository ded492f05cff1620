using MelonLoader;
using UnityEngine;
using BrutalistickMP.Core;

namespace BrutalistickMP;

/// <summary>
/// Construction for everything a peer renders: materials, primitives and labels.
/// </summary>
internal static class Visuals
{
    private static Shader? _shader;
    private static Font? _font;
    private static bool _fontFailed;

    // Tried in order; the first one that resolves is used for every avatar.
    private static readonly string[] ShaderCandidates =
    [
        "Universal Render Pipeline/Lit",
        "Universal Render Pipeline/Simple Lit",
        "Universal Render Pipeline/Unlit",
        "Unlit/Color",
    ];

    /// <summary>
    /// A material the pipeline knows how to draw, in the given color.
    /// </summary>
    public static Material MakeMaterial(Color color)
    {
        var material = new Material(FindShader());
        material.SetColor("_BaseColor", color);   // URP's channel
        material.SetColor("_Color", color);       // the legacy one, harmless alongside
        return material;
    }

    private static Shader FindShader()
    {
        // The cached shader is reused only while the engine object still exists; a destroyed one
        // falls through to a fresh lookup.
        if (PlayerRig.IsAlive(_shader))
            return _shader!;

        foreach (var name in ShaderCandidates)
        {
            // The field is overwritten with each miss, so after a failed pass it holds no live
            // shader.
            _shader = Shader.Find(name);
            if (PlayerRig.IsAlive(_shader))
            {
                MelonLogger.Msg($"Avatars use shader '{name}'");
                return _shader!;
            }
        }

        // "Shader.Find" only matches the exact name. Every renderer already in the scene
        // uses a shader the game can draw, so we take any of those before giving up.
        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            // sharedMaterial reads the asset without creating a per-renderer copy.
            var material = renderer.sharedMaterial;
            if (material == null || material.shader == null)
                continue;
            _shader = material.shader;
            MelonLogger.Warning($"Using shader '{_shader.name}' for avatars " +
                                "(URP shaders not found by name)");
            return _shader;
        }

        // Reached only when no candidate name resolves and no scene mesh renderer has a material
        // with a shader.
        throw new InvalidOperationException("no usable shader found");
    }

    /// <summary>
    /// A primitive without its collider: it is geometry for a remote user, not a second
    /// body in the scene.
    /// </summary>
    public static Transform? Shape(PrimitiveType type, Transform parent, Material material, string name)
    {
        var shape = GameObject.CreatePrimitive(type);
        shape.name = name;

        // Removing the collider keeps a remote avatar's parts from pushing or blocking anything in
        // the local physics scene.
        var collider = shape.GetComponent<Collider>();
        if (collider != null)
            UnityEngine.Object.Destroy(collider);

        var renderer = shape.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // worldPositionStays false keeps the primitive's identity local transform, so it sits at
        // the parent's origin.
        shape.transform.SetParent(parent, worldPositionStays: false);
        return shape.transform;
    }

    /// <summary>A label above an avatar, or null when the game has no usable font.</summary>
    /// <remarks>
    /// <see cref="Resources.GetBuiltinResource{T}"/> is absent on some Unity runtimes, which
    /// is why the result is handled everywhere rather than assumed.
    /// </remarks>
    public static TextMesh? Text(Transform parent, string name, float characterSize)
    {
        // Once the font has failed, every call returns null here without retrying.
        var font = GetFont();
        if (font == null)
            return null;

        try
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, worldPositionStays: false);

            var text = holder.AddComponent<TextMesh>();
            text.font = font;
            text.fontSize = 64;                  // resolution, scaled down by characterSize
            text.characterSize = characterSize;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;

            // The font's own material draws its glyph atlas.
            holder.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            return text;
        }
        catch (Exception ex)
        {
            // Retrying per peer per frame would repeat the same exception forever.
            _fontFailed = true;
            MelonLogger.Warning($"World-space text unavailable: {ex.Message}");
            return null;
        }
    }

    private static Font? GetFont()
    {
        if (_fontFailed)
            return null;
        if (PlayerRig.IsAlive(_font))
            return _font;

        try
        {
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Built-in font unavailable: {ex.Message}");
        }

        // A lookup that returned nothing without throwing also disables text from then on.
        if (!PlayerRig.IsAlive(_font))
            _fontFailed = true;
        return _fontFailed ? null : _font;
    }

    /// <summary>
    /// Puts a bone (<see cref="Shape"/>) along the segment from <paramref name="a"/>
    /// to <paramref name="b"/>, so limbs render as connected bones instead of disconnected
    /// cubes.
    ///
    /// <paramref name="extraLength"/> lengthens the bone, split evenly past both ends, so
    /// an end sitting at a joint center looks capped rather than open.
    /// </summary>
    public static void Bone(
        Transform bone,
        System.Numerics.Vector3 a,
        System.Numerics.Vector3 b,
        float thickness,
        float extraLength = 0f)
    {
        var delta = b - a;
        var length = delta.Length();
        if (length < 0.0001f)
        {
            // A segment shorter than a tenth of a millimetre has no direction, so the bone is
            // hidden by zero scale instead.
            bone.localScale = new Vector3(0f, 0f, 0f);
            return;
        }

        bone.position = MathUtil.ToU((a + b) * 0.5f);
        bone.rotation = MathUtil.ToU(PoseMath.FromTo(System.Numerics.Vector3.UnitY, delta));
        // A Unity cylinder or capsule is two units tall, hence half the length; for example a 0.4
        // m segment with 0.02 extra gives scale Y 0.21.
        bone.localScale = new Vector3(thickness, (length + extraLength) * 0.5f, thickness);
    }
}
