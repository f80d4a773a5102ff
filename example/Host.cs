/*
 * Sets up, in order, what the plugin finds in the game. StartPlugin points the config folder and
 * creates the plugin's object. BuildWorld fills the scene singletons, prefabs, item and status
 * effect database, and localized words. AddPlayer, Give and AddWard then place a player, its items
 * and a ward. Give takes its prefab from ObjectDB.instance, so the shown run calls BuildWorld
 * before it.
 */
using BepInEx;
using UnityEngine;

namespace WardCores.Example
{
    // The host's part: what BepInEx and the game do around the plugin, through the stand-ins in stubs/.
    public static class Host
    {
        // BepInEx's chainloader: the config folder, then a GameObject carrying the plugin, whose Awake runs.
        public static Plugin StartPlugin(string configFolder)
        {
            // The path is set first because the plugin base constructor runs inside AddComponent,
            // and it creates the folder and the .cfg file under Paths.ConfigPath.
            Paths.ConfigPath = configFolder;
            // The new object is active, so AddComponent wakes the plugin at once, and its Awake
            // has run before this returns.
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // The game's scene: time, prefabs, the item and status effect database (filled before it wakes),
        // floating texts and the words of the English localization used here.
        public static void BuildWorld()
        {
            new GameObject("ZNet").AddComponent<ZNet>();
            var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            var ward = new GameObject("guard_stone");
            ward.AddComponent<Piece>().m_name = "$piece_guardstone";
            scene.m_prefabs.Add(ward);
            scene.m_prefabs.Add(new GameObject("fx_chainlightning_hit"));

            // The object is switched off before ObjectDB is added, so AddComponent does not wake
            // it; SetActive(true) below then runs Awake over the filled lists.
            var db = new GameObject("ObjectDB");
            db.SetActive(false);
            var objects = db.AddComponent<ObjectDB>();
            // The last argument is the icon's x in its texture: 0, 64 and 128 give three
            // side-by-side 64 px squares.
            objects.m_items.Add(Item("SurtlingCore", "$item_surtlingcore", 20, 0));
            objects.m_items.Add(Item("Thunderstone", "$item_thunderstone", 20, 64));
            objects.m_items.Add(Item("Sap", "$item_sap", 50, 128));
            objects.m_StatusEffects.Add(Effect<StatusEffect>("Frost", "fx_frost"));
            // Burning alone is built as SE_Burning, and it gets a prefab for its tick effect
            // besides its start effect.
            var burning = Effect<SE_Burning>("Burning", "fx_burning");
            burning.m_tickEffect.m_effectPrefabs = new[] { new GameObject("fx_burning_tick") };
            objects.m_StatusEffects.Add(burning);
            objects.m_StatusEffects.Add(Effect<StatusEffect>("Wet", "fx_wet"));
            db.SetActive(true);

            new GameObject("DamageText").AddComponent<DamageText>();
            new GameObject("Game").AddComponent<Game>();

            // Keys are stored without the leading $ that names such as "$item_sap" carry, and "$1"
            // in the messages is a slot for a value.
            var words = Localization.instance;
            words.AddWord("piece_guardstone", "Ward");
            words.AddWord("piece_guardstone_active", "Active");
            words.AddWord("piece_guardstone_inactive", "Inactive");
            words.AddWord("piece_useitem", "Use item");
            words.AddWord("item_surtlingcore", "Surtling Core");
            words.AddWord("item_thunderstone", "Thunder Stone");
            words.AddWord("item_sap", "Sap");
            words.AddWord("msg_fireadding", "Adding $1");
            words.AddWord("msg_cantaddmore", "Can't add more $1");
            words.AddWord("msg_outof", "Out of");
            words.AddWord("KEY_Use", "E");
            words.AddWord("KEY_AltPlace", "Shift");
            words.AddWord("KEY_HotbarUse", "1-8");
        }

        // An item prefab with its icon in a 256 px atlas at the given x.
        public static GameObject Item(string prefab, string name, int maxStack, int iconX)
        {
            var go = new GameObject(prefab);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_maxStackSize = maxStack;
            // For iconX 64 the sprite's rect covers x 64 to 128 and y 0 to 64 of a fresh 256 by
            // 256 texture, so each item gets its own texture.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(256, 256), new Rect(iconX, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            return go;
        }

        private static T Effect<T>(string name, string startEffect) where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            // The display name is "$se_" plus the lower-cased object name, so "Burning" becomes
            // "$se_burning".
            effect.m_name = "$se_" + name.ToLowerInvariant();
            effect.m_startEffects.m_effectPrefabs = new[] { new GameObject(startEffect) };
            return effect;
        }

        /// <summary>
        /// Id and names are set after AddComponent has already woken the Player, so anything it
        /// does in Awake sees them unset.
        /// </summary>
        public static Player AddPlayer(long id, string name, Vector3 position)
        {
            var go = new GameObject("Player");
            go.transform.position = position;
            // The ZNetView is added ahead of Player, so it is already on the object when Player
            // wakes.
            go.AddComponent<ZNetView>();
            var player = go.AddComponent<Player>();
            player.m_playerID = id;
            player.m_playerName = name;
            player.m_name = name;
            return player;
        }

        public static void Give(Humanoid user, string prefab, int amount) =>
            user.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        // A ward as the player builds it: its view, piece, health and area, switched on by its creator.
        public static PrivateArea AddWard(Player creator, Vector3 position)
        {
            var go = new GameObject("guard_stone(Clone)");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = "$piece_guardstone";
            go.AddComponent<WearNTear>();
            var ward = go.AddComponent<PrivateArea>();
            // The creator is set only after PrivateArea has been added and woken; SetEnabled then
            // switches the ward on with that creator in place.
            go.GetComponent<Piece>().SetCreator(creator.GetPlayerID());
            ward.SetEnabled(true);
            return ward;
        }
    }
}
