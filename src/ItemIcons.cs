/*
 * Turns each item's icon into a single-glyph TextMeshPro sprite asset whose name carries a fixed
 * prefix. Register hooks TextMeshPro's sprite asset request, but only once the private version
 * field has been found. Tag builds or fetches the asset and writes a sprite tag only when it
 * exists, and Request later resolves that tag's name back to the same cached asset. A missing
 * version field or shader sets _off, after which no asset is built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using WardCores.Core;

namespace WardCores
{
    // Item icons inside hover texts: each item's icon becomes its own TextMeshPro sprite asset, built once on
    // first use and handed out through TextMeshPro's sprite asset request. Where the icon or the sprite
    // shader is missing, the hover shows the core without its icon.
    internal static class ItemIcons
    {
        /// <summary>
        /// Marks the names this class owns; Request returns null for every other name, leaving
        /// those requests to others.
        /// </summary>
        private const string Prefix = "wardcores.";
        private const string SpriteShader = "TextMeshPro/Sprite";
        private const string AssetVersion = "1.1.0";
        private const uint NoUnicode = 0xFFFE;

        private static readonly Dictionary<string, TMP_SpriteAsset> Assets = new Dictionary<string, TMP_SpriteAsset>();

        private static FieldInfo _version;
        private static Shader _shader;
        private static bool _off;

        internal static void Register()
        {
            _version = typeof(TMP_Asset).GetField("m_Version", BindingFlags.Instance | BindingFlags.NonPublic);
            // Without this field Build could not set the asset version, so the request handler is
            // never hooked.
            if (_version == null || _version.FieldType != typeof(string))
            {
                TurnOff("TMP_Asset.m_Version");
                return;
            }
            TMP_Text.OnSpriteAssetRequest += Request;
        }

        private static bool HasShader()
        {
            // The shader is looked up only once. A failed lookup sets _off, so Find is not tried
            // again on each call.
            if (_shader == null && !_off)
            {
                _shader = Shader.Find(SpriteShader);
                if (_shader == null)
                {
                    TurnOff("the shader '" + SpriteShader + "'");
                }
            }
            return _shader != null;
        }

        private static void TurnOff(string missing)
        {
            _off = true;
            Plugin.Log.LogWarning("TextMeshPro lacks " + missing + "; the hover shows cores without their icon");
        }

        // A hover line's lead: the icon plus a space, or nothing at all where the icon cannot show.
        internal static string Tag(string prefab)
        {
            // Building the asset here means a tag is written only when Request can answer it. For
            // a prefab Resin, the lead is <sprite="wardcores.Resin" index=0> followed by a space.
            return Asset(prefab) != null ? "<sprite=\"" + Prefix + prefab + "\" index=0> " : "";
        }

        private static TMP_SpriteAsset Request(int hashCode, string name)
        {
            if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return null;
            }
            // Strips the prefix, so "wardcores.Resin" becomes "Resin".
            return Asset(name.Substring(Prefix.Length));
        }

        private static TMP_SpriteAsset Asset(string prefab)
        {
            if (_off || string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            TMP_SpriteAsset asset;
            // A cached asset that Unity has destroyed compares equal to null, so it is rebuilt.
            if (Assets.TryGetValue(prefab, out asset) && asset != null)
            {
                return asset;
            }
            Sprite icon = Items.Icon(prefab);
            if (!Items.HasIconRect(icon) || !HasShader())
            {
                // Nothing is cached on failure, so the lookup is tried again on the next call.
                return null;
            }
            asset = Build(prefab, icon);
            Assets[prefab] = asset;
            return asset;
        }

        private static TMP_SpriteAsset Build(string prefab, Sprite icon)
        {
            Rect rect = icon.textureRect;
            var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            asset.name = Prefix + prefab;
            // Kept out of scene saves and out of unused-asset unloading, because the cache holds
            // these assets for the whole session.
            asset.hideFlags = HideFlags.HideAndDontSave;
            _version.SetValue(asset, AssetVersion);
            asset.spriteSheet = icon.texture;
            var material = new Material(_shader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.mainTexture = icon.texture;
            asset.material = material;

            // The glyph rect is the sprite's rect within its texture, so an icon packed into a
            // shared atlas shows only its own part. The metrics put the glyph on the baseline,
            // with an advance equal to its width.
            var glyph = new TMP_SpriteGlyph(0u, new UnityEngine.TextCore.GlyphMetrics(rect.width, rect.height, 0f, rect.height, rect.width),
                new UnityEngine.TextCore.GlyphRect((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height), 1f, 0, icon);
            asset.spriteGlyphTable.Add(glyph);
            // This is the asset's only character, index 0, which is the index the tag names.
            asset.spriteCharacterTable.Add(new TMP_SpriteCharacter(NoUnicode, asset, glyph) { name = prefab });
            // Rebuilds the asset's lookup tables so the newly added glyph and character can be
            // found.
            asset.UpdateLookupTables();
            return asset;
        }
    }
}
