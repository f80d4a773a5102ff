// Stand-in for TextMeshPro (Unity's text renderer): not the real thing. A text component keeps its text and,
// as TextMeshPro does for a sprite asset it lacks, asks OnSpriteAssetRequest for each <sprite="name"> tag in it
// and keeps the assets it got back. Sprite assets hold their glyph and character tables.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
        private string m_Version;
        public Material material;
        public string version => m_Version;
    }

    public sealed class TMP_SpriteGlyph
    {
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex, Sprite sprite)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
            this.sprite = sprite;
        }

        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
        public float scale;
        public int atlasIndex;
        public Sprite sprite;
    }

    public sealed class TMP_SpriteCharacter
    {
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            textAsset = spriteAsset;
            this.glyph = glyph;
        }

        public uint unicode;
        public TMP_SpriteAsset textAsset;
        public TMP_SpriteGlyph glyph;
        public string name;
    }

    public sealed class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
        private readonly Dictionary<string, int> _byName = new Dictionary<string, int>();

        public void UpdateLookupTables()
        {
            _byName.Clear();
            for (int i = 0; i < spriteCharacterTable.Count; i++)
                if (spriteCharacterTable[i].name != null) _byName[spriteCharacterTable[i].name] = i;
        }

        public int GetSpriteIndexFromName(string name) => _byName.TryGetValue(name, out int index) ? index : -1;
    }

    public class TMP_Text : Behaviour
    {
        private static readonly Regex SpriteTag = new Regex("<sprite=\"([^\"]+)\"[^>]*>");
        private string _text;

        public static event Func<int, string, TMP_SpriteAsset> OnSpriteAssetRequest;

        public bool richText;
        // The sprite assets the text's tags were resolved to.
        public readonly List<TMP_SpriteAsset> spriteAssets = new List<TMP_SpriteAsset>();

        public string text
        {
            get => _text;
            // Tags are resolved as soon as the text is set here; TextMeshPro asks
            // OnSpriteAssetRequest only while parsing the text for display, after its own sprite
            // assets fail to match.
            set
            {
                _text = value;
                spriteAssets.Clear();
                if (value == null || OnSpriteAssetRequest == null) return;
                foreach (Match tag in SpriteTag.Matches(value))
                {
                    string name = tag.Groups[1].Value;
                    foreach (Func<int, string, TMP_SpriteAsset> request in OnSpriteAssetRequest.GetInvocationList())
                    {
                        // The hash passed here is string.GetHashCode of the name, not
                        // TextMeshPro's own hash of the tag value.
                        TMP_SpriteAsset asset = request(name.GetHashCode(), name);
                        if (asset == null) continue;
                        spriteAssets.Add(asset);
                        break;
                    }
                }
            }
        }
    }
}
