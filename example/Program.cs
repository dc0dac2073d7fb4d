// The host's part, as the game and BepInEx would play it: builds a small world, adds the plug-in to a manager
// GameObject, then reads one action a line from standard input and runs the frames it takes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Flattenheim.Example
{
    /// <summary>
    /// All state is static and shared: Start builds into it, Run takes one action at a time, Frames
    /// steps every object and Quit unloads the plug-in. Start must come first, since Run reads
    /// Player.m_localPlayer and ObjectDB.instance.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Each simulated frame advances time by this much, so a walk of 20 frames is one second of
        /// game time.
        /// </summary>
        public const float FrameTime = 0.05f;
        /// <summary>
        /// Height of the camera above the player's feet; the aim action also starts its point at
        /// this height before putting it on the ground.
        /// </summary>
        public const float HeadHeight = 1.8f;
        /// <summary>
        /// Every object made through Make, so that Start can destroy an earlier world before it
        /// builds a new one.
        /// </summary>
        private static readonly List<GameObject> s_world = new List<GameObject>();
        private static GameObject s_manager;
        private static Camera s_camera;
        /// <summary>
        /// The point the camera turns toward in every frame, set by Start and by the aim action.
        /// </summary>
        private static Vector3 s_aim;

        public static int Main()
        {
            Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    // Run gives false only for quit; the end of input also ends the loop.
                    if (!Run(line))
                    {
                        break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    // A mistyped action (a wrong key name, a missing or unreadable number) is skipped; the session goes on.
                    Console.WriteLine("can't read: " + line.Trim());
                }
            }
            // Reached both after quit and at the end of input, so the plug-in is unloaded either
            // way.
            Quit();
            return 0;
        }

        // Sloped, uneven ground: rises to the east, ripples north to south.
        public static float Ground(float x, float z)
        {
            // Rises 0.2 m for each metre east from a base of 10 m, with a 0.5 m sine ripple along
            // z. Ground(0, 0) is 10, Ground(5, 0) is 11 and Ground(0, 5) is about 10.50, the
            // starting aim point.
            return 10f + 0.2f * x + 0.5f * Mathf.Sin(z * 0.3f);
        }

        // A 3x3 block of 64 m heightmaps around the origin, the game's systems, three tools, a player, a camera; then the plug-in.
        public static void Start()
        {
            // A second Start clears the objects and held keys of the first, so no state carries
            // over.
            foreach (GameObject gameObject in s_world)
            {
                Object.Destroy(gameObject);
            }
            s_world.Clear();
            Input.ResetInputAxes();
            // Tile centres are -64, 0 and 64 on each axis. Each heightmap's vertices span half its
            // width on each side of its position, so the nine tiles abut and together cover -96 to
            // 96 m.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    GameObject terrain = Make("Heightmap");
                    terrain.transform.position = new Vector3(i * 64f, 0f, j * 64f);
                    // The position must be set before Generate, which samples Ground at each
                    // vertex's world position.
                    terrain.AddComponent<Heightmap>().Generate(Ground);
                }
            }
            Make("_ZoneSystem").AddComponent<ZoneSystem>();
            Make("_ClutterSystem").AddComponent<ClutterSystem>();
            // Tools are found later by prefab name through ObjectDB.instance, so the names passed
            // to MakeTool are the names equip takes.
            ObjectDB db = Make("_ObjectDB").AddComponent<ObjectDB>();
            // The Hoe's table holds two pieces: one levels and paints within 2 m, the other raises
            // within 2 m.
            db.m_items.Add(MakeTool("Hoe", "$item_hoe", Skills.SkillType.None, MakeTable("_HoePieceTable",
                MakePiece("mud_road_v2", "Level ground", settings => { settings.m_level = true; settings.m_levelRadius = 2f; settings.m_paintCleared = true; settings.m_paintRadius = 2f; }),
                MakePiece("raise_v2", "Raise ground", settings => { settings.m_raise = true; settings.m_raiseRadius = 2f; }))));
            db.m_items.Add(MakeTool("Cultivator", "$item_cultivator", Skills.SkillType.None, MakeTable("_CultivatorPieceTable",
                MakePiece("cultivate_v2", "Cultivate", settings => { settings.m_paintCleared = true; settings.m_paintRadius = 2f; }))));
            // With no table, the equipped pickaxe leaves the player out of place mode, and the
            // pieces action prints none.
            db.m_items.Add(MakeTool("PickaxeAntler", "$item_pickaxe_antler", Skills.SkillType.Pickaxes, null));
            Player player = Make("Player").AddComponent<Player>();
            // The player's feet stand on the ground at the origin, at height 10.
            player.transform.position = new Vector3(0f, Ground(0f, 0f), 0f);
            s_camera = Make("Main Camera").AddComponent<Camera>();
            // The camera starts out aimed 5 m north at ground level, so it already looks down at
            // the terrain before any aim action.
            s_aim = new Vector3(0f, Ground(0f, 5f), 5f);
            // BepInEx's chainloader adds each plug-in to its manager object.
            s_manager = Make("BepInEx_Manager");
            s_manager.AddComponent<FlattenheimPlugin>();
        }

        // Takes one action; false at quit.
        public static bool Run(string line)
        {
            // Runs of spaces count as one separator; a blank line does nothing and runs no frame.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            // The words after the action, joined by single spaces, so that multi-word names such
            // as Level ground reach equip and select whole.
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "equip":
                    // An unknown name gives null, which equips nothing and so takes the current
                    // tool away.
                    GameObject item = ObjectDB.instance.GetItemPrefab(rest);
                    player.EquipItem(item != null ? item.GetComponent<ItemDrop>().m_itemData : null);
                    // One frame lets every behaviour see the new item before the next action.
                    Frames(1, Vector3.zero, false);
                    break;
                case "select":
                    // False when the equipped tool's table has no piece of that name, for example
                    // when nothing is equipped.
                    Console.WriteLine(player.SetSelectedPiece(rest) ? "selected " + rest : "no piece " + rest);
                    Frames(1, Vector3.zero, false);
                    break;
                case "pieces":
                    // Reads the equipped item's table directly and runs no frame.
                    ItemDrop.ItemData equipped = player.GetCurrentWeapon();
                    PieceTable table = equipped != null ? equipped.m_shared.m_buildPieces : null;
                    Console.WriteLine(table != null ? "pieces: " + Names(table) : "pieces: none");
                    break;
                case "hold":
                case "release":
                case "press":
                    // Key names match ignoring case. An unknown name throws ArgumentException and
                    // a missing one throws IndexOutOfRangeException; Main catches both.
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true);
                    Input.SetKey(key, words[0] != "release");
                    Frames(1, Vector3.zero, false);
                    // Press holds the key for one frame and releases it for the next, so a
                    // key-down check sees it exactly once. Hold and release each change the key
                    // and run one frame.
                    if (words[0] == "press")
                    {
                        Input.SetKey(key, false);
                        Frames(1, Vector3.zero, false);
                    }
                    break;
                case "face":
                    // Only x and z are read: face 1 0 turns the player east.
                    player.SetLookDir(new Vector3(Number(words[1]), 0f, Number(words[2])));
                    Frames(1, Vector3.zero, false);
                    break;
                case "walk":
                    // walk x z n moves x to the right and z forward of the look direction for n
                    // frames. n is truncated, so 2.9 runs 2 frames.
                    Frames((int)Number(words[3]), new Vector3(Number(words[1]), 0f, Number(words[2])), false);
                    Console.WriteLine("player at " + player.transform.position);
                    break;
                case "aim":
                    // GetGroundHeight puts the point on the terrain. Where no heightmap covers x
                    // and z, it returns the head-height y given here, and the aim keeps it.
                    Vector3 aim = new Vector3(Number(words[1]), player.transform.position.y + HeadHeight, Number(words[2]));
                    aim.y = ZoneSystem.instance.GetGroundHeight(aim);
                    s_aim = aim;
                    Frames(1, Vector3.zero, false);
                    break;
                case "place":
                    // The attack lasts only this one frame, because every other action's frames
                    // pass false.
                    Frames(1, Vector3.zero, true);
                    break;
                case "frames":
                    Frames((int)Number(words[1]), Vector3.zero, false);
                    break;
                case "height":
                    // FindHeightmap tests only x and z, so y is left at 0.
                    Vector3 point = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    Heightmap heightmap = Heightmap.FindHeightmap(point);
                    // The numbers are echoed as typed; the height shows two decimals, and the
                    // paint is that of the nearest vertex.
                    Console.WriteLine(heightmap == null ? "height: off the world" : string.Format(CultureInfo.InvariantCulture,
                        "height {0} {1}: {2:F2} paint {3}", words[1], words[2], ZoneSystem.instance.GetGroundHeight(point), PaintAt(heightmap, point)));
                    break;
                case "lines":
                    // Prints every LineRenderer present, each with its point count and its points
                    // in index order.
                    foreach (LineRenderer renderer in Object.FindObjectsOfType<LineRenderer>())
                    {
                        Console.WriteLine(renderer.name + ": " + renderer.positionCount + " points "
                            + string.Join(" ", Enumerable.Range(0, renderer.positionCount).Select(i => renderer.GetPosition(i).ToString())));
                    }
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown action: " + words[0]);
                    break;
            }
            return true;
        }

        // Unloads the plug-in as the game's close does, then shows the Hoe's table.
        public static void Quit()
        {
            // Destroying the manager object takes the plug-in component with it.
            Object.Destroy(s_manager);
            // The Hoe's table is printed after the plug-in is gone, to show what it holds at that
            // point.
            GameObject hoe = ObjectDB.instance.GetItemPrefab("Hoe");
            Console.WriteLine("Hoe table: " + Names(hoe.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces));
        }

        // Each frame: time advances, the player's controls are set, the camera sits at the player's head looking at the aimed point, every behaviour updates.
        public static void Frames(int count, Vector3 move, bool attack)
        {
            for (int frame = 0; frame < count; frame++)
            {
                // deltaTime is fixed for each frame while unscaledTime accumulates, so anything
                // timed on unscaledTime sees 0.05 s pass per frame.
                Time.deltaTime = FrameTime;
                Time.unscaledTime += FrameTime;
                Player player = Player.m_localPlayer;
                // Set again in every frame, so a walk moves in each of its frames.
                player.SetControls(move, attack);
                // The camera is placed after earlier frames have moved the player and before this
                // frame's updates read it.
                s_camera.transform.position = player.transform.position + Vector3.up * HeadHeight;
                Vector3 forward = s_aim - s_camera.transform.position;
                forward.Normalize();
                s_camera.transform.forward = forward;
                // The object list is taken once per frame, so an object created during the updates
                // gets its first Update in the next frame.
                foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>())
                {
                    gameObject.SendMessage("Update");
                }
                // Keys pressed for this frame stop counting as down only after every object has
                // updated.
                Input.NextFrame();
            }
        }

        // The paint of the vertex nearest a point.
        public static Color PaintAt(Heightmap heightmap, Vector3 point)
        {
            // The heightmap's lower-left corner, where m_width / 2 is integer division; for the
            // origin tile with width 64 and scale 1 it is (-32, 0, -32).
            Vector3 corner = heightmap.transform.position - new Vector3(heightmap.m_width / 2, 0f, heightmap.m_width / 2) * heightmap.m_scale;
            // Nearest vertex column: x 0.4 on the origin tile gives round(32.4) = 32. The paint
            // grid is m_width wide, one less than the vertex grid, so the far edge (64) is clamped
            // to 63.
            int x = Math.Min(Mathf.RoundToInt((point.x - corner.x) / heightmap.m_scale), heightmap.m_width - 1);
            int z = Math.Min(Mathf.RoundToInt((point.z - corner.z) / heightmap.m_scale), heightmap.m_width - 1);
            return heightmap.GetPaintMask(x, z);
        }

        private static string Names(PieceTable table)
        {
            // Piece names in table order, read from each prefab's Piece component.
            return string.Join(", ", table.m_pieces.Select(prefab => prefab.GetComponent<Piece>().m_name));
        }

        private static float Number(string text)
        {
            // Invariant culture, so 1.5 reads the same under any locale; bad text throws
            // FormatException, which Main catches.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static GameObject Make(string name)
        {
            GameObject gameObject = new GameObject(name);
            // Registered here so that Start can tear it down.
            s_world.Add(gameObject);
            return gameObject;
        }

        private static GameObject MakePiece(string prefabName, string pieceName, Action<TerrainOp.Settings> settings)
        {
            GameObject prefab = Make(prefabName);
            prefab.SetActive(false);
            prefab.AddComponent<Piece>().m_name = pieceName;
            // The callback fills the new TerrainOp's settings, so each piece sets only the flags
            // and radii it uses and the rest stay false or 0.
            settings(prefab.AddComponent<TerrainOp>().m_settings);
            return prefab;
        }

        private static PieceTable MakeTable(string name, params GameObject[] pieces)
        {
            PieceTable table = Make(name).AddComponent<PieceTable>();
            table.m_pieces.AddRange(pieces);
            return table;
        }

        private static GameObject MakeTool(string prefabName, string itemName, Skills.SkillType skill, PieceTable table)
        {
            GameObject prefab = Make(prefabName);
            prefab.SetActive(false);
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            // The item's drop prefab is the prefab that carries it.
            data.m_dropPrefab = prefab;
            data.m_shared.m_name = itemName;
            data.m_shared.m_skillType = skill;
            // Null for a tool that places no pieces.
            data.m_shared.m_buildPieces = table;
            return prefab;
        }
    }
}
