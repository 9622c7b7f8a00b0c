/*
 * The example host: it does the game's and the loader's part around the plugin and no more. The
 * loader starts the plugin, the game stand-in's classes make the world a script asks for, the
 * engine stand-in plays the frames, and State prints what stands for the screen. One command a
 * line: frames, set, player, spawn, place, do, state, quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GaldaTro.Example;

/// <summary>
/// Drives a scripted session over one shared scene: Start builds the world once, then each script
/// line goes through Run to a handler that builds, moves or acts on objects, advances frames or
/// prints State. Named and _walkers carry the script's objects from one line to the next, so Start
/// must come before any command.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Every report, including skipped-line messages and State output, goes to this writer.
    /// </summary>
    private readonly TextWriter _out;
    /// <summary>The objects the script made, by the names it gave them.</summary>
    public readonly Dictionary<string, GameObject> Named = new();
    /// <summary>Characters walking to and fro around where they were made.</summary>
    private readonly List<(Transform body, Vector3 home)> _walkers = new();
    /// <summary>
    /// Inactive holder for the prefabs that Place builds; children under it stay inactive in the
    /// hierarchy.
    /// </summary>
    private GameObject _prefabs;
    /// <summary>
    /// One material shared by every box part, made on first use by Opaque and kept across Host
    /// instances.
    /// </summary>
    private static Material s_opaque;

    /// <summary>
    /// Set only in Start; MovePlayer moves this camera, so it is null until Start has run.
    /// </summary>
    public Camera Camera { get; private set; }
    /// <summary>
    /// The first non-null plugin the loader holds; Set reads its Config, so a script's set lines
    /// need a loaded plugin.
    /// </summary>
    public BaseUnityPlugin Plugin => Chainloader.Plugins.FirstOrDefault(p => p != null);

    public Host(TextWriter output) => _out = output;

    /// <summary>The loader starts the plugin; then the game opens its world: managers, the sun and the main camera.</summary>
    public void Start()
    {
        // Plugins are loaded before any world object exists, so the plugin starts into an empty
        // scene and sees the managers, sun, HUD and camera appear afterwards.
        Chainloader.LoadPlugins(typeof(GaldaTro.Plugin).Assembly);
        var world = new GameObject("_GameMain");
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZNet>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<Game>();
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        sun.shadows = LightShadows.Soft;
        world.AddComponent<EnvMan>().m_dirLight = sun;
        var hud = new GameObject("Hud");
        var loading = hud.AddComponent<CanvasGroup>();
        // The loading screen starts fully transparent, at alpha 0.
        loading.alpha = 0f;
        hud.AddComponent<Hud>().m_loadingScreen = loading;
        var eye = new GameObject("Main Camera");
        // The camera sits at eye height, 1.8 units, until a player command moves it.
        eye.transform.position = new Vector3(0f, 1.8f, 0f);
        Camera = eye.AddComponent<Camera>();
        eye.AddComponent<AmplifyOcclusionEffect>();
        _prefabs = new GameObject("_prefabs");
        // Deactivated so anything parented under it stays inactive in the hierarchy; Build relies
        // on this to return prefabs unwoken.
        _prefabs.SetActive(false);
    }

    /// <summary>Runs each line; a line it can't read is reported with its number and skipped.</summary>
    public void RunScript(IEnumerable<string> lines)
    {
        // Counts every line, blank and comment-only ones too, so the reported number matches the
        // script file.
        var n = 0;
        foreach (var line in lines)
        {
            n++;
            // Only parse and lookup failures are caught: a bad number is a FormatException, a
            // missing word an IndexOutOfRangeException from the word array. Any other exception
            // ends the whole script.
            try { Run(line); }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException)
            { _out.WriteLine($"line {n}: {e.Message}: skipped"); }
        }
    }

    public void Run(string line)
    {
        // Everything after the first '#' is a comment, so no value in a script can contain '#'.
        line = line.Split('#')[0].Trim();
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1], CultureInfo.InvariantCulture)); break;
            case "set":
                // The value is the last word and the setting is everything between "set " (four
                // characters) and it, so a key may contain spaces. Example: "set Lights/Max lights
                // 8" gives setting "Lights/Max lights" and value "8".
                var at = line.LastIndexOf(' ');
                Set(line.Substring(4, at - 4).Trim(), line.Substring(at + 1));
                break;
            // Vec reads three numbers from word 1 on, as in "player 0 0 5".
            case "player": MovePlayer(Vec(w, 1)); break;
            // Example: "spawn fire camp 1 0 2" builds a fire named camp at (1,0,2). A reused name
            // replaces the older entry in Named.
            case "spawn": Named[w[2]] = Build(w[1], w[2], Vec(w, 3), null); break;
            case "place": Place(w[1], w[2], Vec(w, 3)); break;
            // Words after the action are its arguments, for example the fuel amount or the target
            // position of move.
            case "do": Do(Find(w[1]), w[2], w.Skip(3).ToArray()); break;
            case "state": State(); break;
            case "quit":
                // Object.Destroy takes effect at the end of a frame, so one frame is run before
                // the state is printed.
                Object.Destroy(Chainloader.ManagerObject);
                Loop.RunFrame();
                State();
                break;
            default: throw new FormatException($"unknown command '{w[0]}'");
        }
    }

    public void Frames(int n)
    {
        // Walkers are moved before each frame, so that frame sees their new positions.
        for (var i = 0; i < n; i++)
        {
            foreach (var (body, home) in _walkers)
                if (body != null) body.position = home + Vector3.right * (2f * Mathf.Sin(Time.time));
            Loop.RunFrame();
        }
    }

    /// <summary>As the in-game config manager: the entry's value changes, which raises SettingChanged.</summary>
    private void Set(string setting, string value)
    {
        // Split at the first '/', so the section cannot contain '/' but the key can. Example:
        // "Lights/Max" gives section "Lights", key "Max".
        var slash = setting.IndexOf('/');
        if (slash < 0) throw new FormatException($"'{setting}' is not <section>/<key>");
        var entry = Plugin.Config[setting.Substring(0, slash), setting.Substring(slash + 1)];
        // The text is parsed by the entry itself; echoing the value read back shows what the entry
        // actually holds after parsing.
        entry.SetSerializedValue(value);
        _out.WriteLine($"{setting} = {entry.GetSerializedValue()}");
    }

    /// <summary>The local player spawns there, or moves; the main camera follows at eye height, looking along +z.</summary>
    private void MovePlayer(Vector3 at)
    {
        var player = Player.m_localPlayer;
        // Only the first player command creates a player; later ones just move it.
        if (player == null)
        {
            var body = new GameObject("Player");
            body.transform.position = at;
            player = body.AddComponent<Player>();
            player.OnSpawned(false);
        }
        // Also applies to a player that already exists, which only moves.
        player.transform.position = at;
        Camera.transform.position = at + Vector3.up * 1.8f;
        Camera.transform.rotation = Quaternion.identity;
    }

    /// <summary>Built as a player builds: a prefab of the kind, placed through Player.PlacePiece.</summary>
    private void Place(string kind, string name, Vector3 at)
    {
        if (Player.m_localPlayer == null) throw new FormatException("no player to place it");
        // The prefab is built under the inactive holder, so its scripts stay asleep; only the copy
        // PlacePiece makes wakes in the world. Kinds without a Piece component (drop, rock, tree
        // and the other world kinds) are rejected below.
        var prefab = Build(kind, name, Vector3.zero, _prefabs.transform).GetComponent<Piece>();
        if (prefab == null) throw new FormatException($"a {kind} is not a piece");
        Player.m_localPlayer.PlacePiece(prefab, at, Quaternion.identity, false);
        // The placed copy carries the prefab's name plus "(Clone)"; the last match is taken and
        // renamed so Find and State report the script's name.
        var made = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Last(p => p.name == name + "(Clone)").gameObject;
        made.name = name;
        Named[name] = made;
    }

    private GameObject Find(string name)
        => Named.TryGetValue(name, out var go) && go != null ? go : throw new FormatException($"nothing named '{name}'");

    /// <summary>
    /// Makes one object of a kind, inactive while its parts are put together, so that its scripts
    /// wake with their fields set, as a prefab's do.
    /// </summary>
    private GameObject Build(string kind, string name, Vector3 at, Transform parent)
    {
        var go = new GameObject(name);
        // Components added while the object is inactive do not wake until SetActive(true) at the
        // end, by which time every field below is already filled.
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        // Pieces stay on the piece layer; world kinds set their own layer in their case before any
        // part is made, and Part copies the parent's layer at that moment.
        go.layer = LayerMask.NameToLayer("piece");
        // Cleared by every kind that is not built; pieces get their collider, network view and
        // Piece after their own parts.
        var piece = true;
        switch (kind)
        {
            case "fire":
                Part(go, "base", new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f));
                var fire = go.AddComponent<Fireplace>();
                fire.m_enabledObject = Part(go, "flames", new Vector3(0f, 0.6f, 0f), Vector3.one * 0.3f);
                fire.m_fullObject = Part(go, "logs full", new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 0.3f, 0.8f));
                fire.m_halfObject = Part(go, "logs half", new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.2f, 0.6f));
                fire.m_emptyObject = Part(go, "ashes", new Vector3(0f, 0.4f, 0f), new Vector3(0.5f, 0.1f, 0.5f));
                fire.m_fuel = fire.m_maxFuel;
                Lamp(go, "fire light", new Vector3(0f, 1f, 0f), 10f, LightShadows.Soft);
                break;
            case "torch":
                Part(go, "sconce", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 0.5f, 0.2f));
                Lamp(go, "flame", new Vector3(0f, 1.4f, 0f), 6f, LightShadows.None);
                break;
            case "wall":
                var wear = go.AddComponent<WearNTear>();
                wear.m_new = Part(go, "new", new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 0.3f));
                wear.m_worn = Part(go, "worn", new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 0.3f));
                wear.m_broken = Part(go, "broken", new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 0.3f));
                break;
            case "door":
                Part(go, "frame", new Vector3(0f, 2.1f, 0f), new Vector3(1.4f, 0.2f, 0.2f));
                Part(go, "leaf", new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 0.1f)).AddComponent<Animator>();
                go.AddComponent<Door>();
                break;
            case "stand":
                Part(go, "board", new Vector3(0f, 1f, 0f), new Vector3(0.6f, 0.6f, 0.1f));
                go.AddComponent<ItemStand>();
                break;
            case "smelter":
                Part(go, "body", new Vector3(0f, 1f, 0f), new Vector3(1.5f, 2f, 1.5f));
                Part(go, "bellows", new Vector3(1f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0.8f)).AddComponent<Animator>();
                go.AddComponent<Smelter>();
                break;
            case "turret":
                var turret = go.AddComponent<Turret>();
                turret.m_turretBody = Part(go, "body", new Vector3(0f, 0.5f, 0f), Vector3.one);
                turret.m_turretNeck = Part(go, "neck", new Vector3(0f, 1.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f));
                turret.m_turretBodyArmed = Part(go, "armed", new Vector3(0f, 1.5f, 0f), new Vector3(0.8f, 0.3f, 1.2f));
                turret.m_turretBodyUnarmed = Part(go, "unarmed", new Vector3(0f, 1.5f, 0f), new Vector3(0.8f, 0.3f, 1f));
                break;
            case "container":
                Part(go, "chest", new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f));
                go.AddComponent<Container>().m_open = Part(go, "open lid", new Vector3(0f, 1f, -0.3f), new Vector3(1f, 0.6f, 0.05f));
                break;
            case "feast":
                Part(go, "table", new Vector3(0f, 0.4f, 0f), new Vector3(1.5f, 0.8f, 1f));
                var feast = go.AddComponent<Feast>();
                // Two levels, 6 and 1. The food width is 0.4·level/3 + 0.2, so level 6 is 1.0 wide
                // and level 1 about 0.33.
                foreach (var level in new[] { 6, 1 })
                    feast.m_feastParts.Add(new Feast.FeastLevel
                    {
                        m_threshold = level,
                        m_onAboveEquals = Part(go, $"food {level}", new Vector3(0f, 0.9f, 0f), new Vector3(0.4f * level / 3f + 0.2f, 0.2f, 0.4f)),
                        m_onBelow = Part(go, $"plate {level}", new Vector3(0f, 0.85f, 0f), new Vector3(0.4f, 0.05f, 0.4f)),
                    });
                break;
            case "fermenter":
                Part(go, "barrel", new Vector3(0f, 0.6f, 0f), new Vector3(1f, 1.2f, 1f));
                var fermenter = go.AddComponent<Fermenter>();
                fermenter.m_fermentingObject = Part(go, "mead", new Vector3(0f, 1.1f, 0f), new Vector3(0.8f, 0.1f, 0.8f));
                fermenter.m_readyObject = Part(go, "ready", new Vector3(0f, 1.3f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
                fermenter.m_topObject = Part(go, "lid", new Vector3(0f, 1.25f, 0f), new Vector3(1f, 0.1f, 1f));
                fermenter.m_filled = true;
                break;
            case "cooking":
                var cooking = go.AddComponent<CookingStation>();
                cooking.m_cookingObject = Part(go, "meat", new Vector3(0f, 1f, 0f), new Vector3(0.3f, 0.2f, 0.3f));
                cooking.m_haveFireObject = Part(go, "fire", new Vector3(0f, 0.3f, 0f), new Vector3(0.5f, 0.5f, 0.5f));
                cooking.m_haveFuelObject = Part(go, "wood", new Vector3(0f, 0.1f, 0f), new Vector3(0.6f, 0.2f, 0.6f));
                cooking.m_fuel = 1f;
                break;
            case "plant":
                var plant = go.AddComponent<Plant>();
                plant.m_healthy = Part(go, "sapling", new Vector3(0f, 0.3f, 0f), new Vector3(0.3f, 0.6f, 0.3f));
                plant.m_unhealthy = Part(go, "withered sapling", new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f));
                plant.m_healthyGrown = Part(go, "grown", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
                plant.m_unhealthyGrown = Part(go, "withered", new Vector3(0f, 0.8f, 0f), new Vector3(1f, 1.6f, 1f));
                break;
            case "pickable":
                Part(go, "bush", new Vector3(0f, 0.5f, 0f), Vector3.one);
                go.AddComponent<Pickable>().m_hideWhenPicked = Part(go, "berries", new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.2f, 0.6f));
                break;
            case "trap":
                var trap = go.AddComponent<Trap>();
                trap.m_visualArmed = Part(go, "armed", new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0.4f, 1f));
                trap.m_visualUnarmed = Part(go, "unarmed", new Vector3(0f, 0.05f, 0f), new Vector3(1f, 0.1f, 1f));
                // A trap is made unarmed.
                trap.UpdateState(false);
                break;
            case "drop":
                piece = false;
                go.layer = LayerMask.NameToLayer("item");
                Shape(go, new Vector3(0.4f, 0.2f, 0.4f));
                go.AddComponent<Rigidbody>().Sleep();
                go.AddComponent<ZNetView>();
                go.AddComponent<ItemDrop>().m_itemData.m_name = name;
                break;
            case "rock":
                piece = false;
                go.layer = LayerMask.NameToLayer("static_solid");
                // Four collider boxes in a 2×2 stack: x is i%2 − 0.5 (−0.5, 0.5, −0.5, 0.5) and y
                // is 0.5 + i/2 in integer division (0.5, 0.5, 1.5, 1.5).
                for (var i = 0; i < 4; i++)
                {
                    // The rock's layer was set above, but each area is given it again explicitly.
                    var area = Part(go, $"area {i}", new Vector3(i % 2 - 0.5f, 0.5f + i / 2, 0f), Vector3.one);
                    area.layer = go.layer;
                    area.AddComponent<BoxCollider>();
                }
                go.AddComponent<MineRock5>();
                go.AddComponent<ZNetView>();
                break;
            case "tree":
                piece = false;
                go.layer = LayerMask.NameToLayer("static_solid");
                Shape(go, new Vector3(0.5f, 4f, 0.5f));
                go.AddComponent<ZNetView>();
                go.AddComponent<TreeLog>();
                break;
            case "ground":
                piece = false;
                go.layer = LayerMask.NameToLayer("terrain");
                go.AddComponent<Heightmap>();
                go.AddComponent<TerrainComp>();
                go.AddComponent<MeshCollider>();
                break;
            case "character":
                piece = false;
                go.layer = LayerMask.NameToLayer("character");
                // The skinned renderer is a separate child holding a 0.6×1.8×0.4 box mesh.
                var skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
                skin.transform.SetParent(go.transform, false);
                skin.sharedMesh = Mesh.Box(new Vector3(0.6f, 1.8f, 0.4f));
                skin.sharedMaterial = Opaque();
                go.AddComponent<CapsuleCollider>().center = Vector3.up;
                go.AddComponent<ZNetView>();
                go.AddComponent<Character>();
                go.AddComponent<VisEquipment>();
                Part(go, "sword", new Vector3(0.4f, 1f, 0.2f), new Vector3(0.05f, 1f, 0.05f));
                // Only characters spawned in the world walk; one built under a parent does not.
                // The spawn point becomes the walker's home.
                if (parent == null) _walkers.Add((go.transform, at));
                break;
            case "demister":
                piece = false;
                var ball = new GameObject("demister_ball");
                ball.transform.SetParent(go.transform, false);
                // The light hangs 2 units above the object.
                ball.transform.localPosition = Vector3.up * 2f;
                var wisp = ball.AddComponent<Light>();
                wisp.range = 6f;
                wisp.shadows = LightShadows.Soft;
                ball.AddComponent<LightLod>();
                ball.AddComponent<Demister>();
                break;
            case "weather":
                piece = false;
                foreach (var fall in new[] { "rain", "snow" })
                {
                    var ps = new GameObject(fall);
                    ps.transform.SetParent(go.transform, false);
                    ps.AddComponent<ParticleSystem>();
                    // Each fall gets its own material, named after it, with _LightNormalFactor set
                    // to 0.
                    var flakes = new Material(Shader.Find("Custom/LitParticles")) { name = fall };
                    flakes.SetFloat("_LightNormalFactor", 0f);
                    ps.AddComponent<ParticleSystemRenderer>().sharedMaterial = flakes;
                    // Both particle children start inactive; the weather "on" action hands them to
                    // the environment manager.
                    ps.SetActive(false);
                }
                break;
            default: throw new FormatException($"unknown kind '{kind}'");
        }
        if (piece)
        {
            go.AddComponent<BoxCollider>().size = Vector3.one;
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
        }
        go.SetActive(true);
        // A prefab under the inactive holder ends here; the steps below are for objects live in
        // the world.
        if (!go.activeInHierarchy) return go;
        // Build adds no MeshFilter for the ground, so its mesh is read only after the object has
        // woken.
        if (kind == "ground") go.GetComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        if (kind == "weather") EnvMan.instance.SetWeatherParticles(Systems(go));
        return go;
    }

    /// <summary>What the game does to the object.</summary>
    private void Do(GameObject go, string action, string[] value)
    {
        var player = Player.m_localPlayer;
        switch (action)
        {
            // The guard lets one object act as a door; without a Door component, open and close
            // fall through to the container case below.
            case "open" or "close" when go.TryGetComponent<Door>(out var door): door.SetState(action == "open" ? 1 : 0); break;
            case "open" or "close":
                // Get throws a FormatException when the component is missing, so RunScript reports
                // the line and skips it.
                var chest = Get<Container>(go);
                chest.m_inUse = action == "open";
                chest.UpdateUseVisual();
                break;
            case "fuel":
                var fire = Get<Fireplace>(go);
                // The amount is the first argument, read in invariant culture, for example "do
                // camp fuel 0".
                fire.m_fuel = Num(value, 0);
                fire.UpdateState();
                break;
            case "health":
                var wear = Get<WearNTear>(go);
                wear.m_healthPercentage = Num(value, 0);
                wear.SetHealthVisual(wear.m_healthPercentage, true);
                break;
            case "item": Get<ItemStand>(go).UseItem(player, new ItemDrop.ItemData { m_name = "SwordIron" }); break;
            case "clear": Get<ItemStand>(go).Interact(player, false, false); break;
            case "pickup" or "destroy": ZNetScene.instance.Destroy(go); break;
            case "piece": Get<ItemDrop>(go).MakePiece(); break;
            case "on" or "off" when go.TryGetComponent<Smelter>(out var smelter): smelter.m_processing = action == "on"; break;
            // Objects without a smelter are treated as weather: on hands over its particle
            // children, off passes null.
            case "on" or "off": EnvMan.instance.SetWeatherParticles(action == "on" ? Systems(go) : null); break;
            // The argument is the area index, truncated by the cast, so "2.7" mines area 2.
            case "mine": Get<MineRock5>(go).RPC_SetAreaHealth(0L, (int)Num(value, 0), 0f); break;
            case "dig":
                // A negative raise delta of 0.5 at the object's own position, with the radius
                // taken from the argument.
                Get<TerrainComp>(go).DoOperation(go.transform.position,
                    new TerrainOp.Settings { m_raise = true, m_raiseRadius = Num(value, 0), m_raiseDelta = -0.5f });
                break;
            case "eat":
                var feast = Get<Feast>(go);
                // Each eat raises the eaten count by one before the visual is refreshed.
                feast.m_eaten++;
                feast.UpdateVisual();
                break;
            case "pick": Get<Pickable>(go).SetPicked(true); break;
            case "arm" or "disarm": Get<Trap>(go).UpdateState(action == "arm"); break;
            case "grow": Get<Plant>(go).m_grown = true; break;
            case "ready":
                var fermenter = Get<Fermenter>(go);
                fermenter.m_ready = true;
                fermenter.SlowUpdate();
                break;
            case "equip":
                // The child count makes each shield's name distinct: a character with its body and
                // sword gets "shield 2" first, then "shield 3".
                Part(go, "shield " + go.transform.childCount, new Vector3(-0.4f, 1f, 0.2f), new Vector3(0.6f, 0.6f, 0.05f));
                Get<VisEquipment>(go).UpdateLodgroup();
                break;
            case "move":
                go.transform.position = Vec(value, 0);
                // A walker's home moves with it, so it keeps swinging around the new place instead
                // of snapping back.
                var walker = _walkers.FindIndex(w => w.body == go.transform);
                if (walker >= 0) _walkers[walker] = (go.transform, go.transform.position);
                break;
            default: throw new FormatException($"'{action}' is nothing the game does to {go.name}");
        }
    }

    /// <summary>Prints what stands for the screen.</summary>
    public void State()
    {
        // A null custom shader is printed as built-in.
        var deferred = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
        _out.WriteLine($"deferred lighting: {(deferred == null ? "built-in" : deferred.name)} ({GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading)})");
        _out.WriteLine("keywords: " + string.Join(", ", Shader.globalKeywords));
        // Globals are sorted by ordinal name so the listing has a fixed order from run to run.
        foreach (var (name, value) in Shader.globals.OrderBy(g => g.Key, StringComparer.Ordinal))
            _out.WriteLine($"global {name} = {Show(value)}");
        foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            foreach (var (evt, buffer) in cam.commandBuffers)
                _out.WriteLine($"camera {cam.name} {evt}: '{buffer.name}' {buffer.commands.Count} commands");
        foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            _out.WriteLine($"light {Path(light.transform)}: {light.type} shadows {light.shadows} intensity {light.intensity:F3} at {light.transform.position}");
            foreach (var (evt, buffer) in light.commandBuffers)
                _out.WriteLine($"  {evt}: '{buffer.name}' {buffer.commands.Count} commands");
        }
        // The field is looked up by reflection as static, public or not; if it is missing or holds
        // no material, nothing is printed.
        var apply = typeof(AmplifyOcclusionEffect).GetField("m_applyOcclusionMat", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as Material;
        if (apply != null) _out.WriteLine($"occlusion apply: {apply.shader?.name}");
        foreach (var r in Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
            _out.WriteLine($"weather {Path(r.transform)}: {r.sharedMaterial.shader.name}, _LightNormalFactor {(r.sharedMaterial.HasProperty("_LightNormalFactor") ? r.sharedMaterial.GetFloat("_LightNormalFactor").ToString(CultureInfo.InvariantCulture) : "unset")}");
        foreach (var p in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            _out.WriteLine($"piece {p.name}: " + string.Join(", ", p.GetComponentsInChildren<MeshRenderer>()
                .Select(r => $"{r.name} {r.shadowCastingMode}{(r.forceRenderingOff || !r.enabled ? " hidden" : "")}")));
        // A null text prints as empty, and newlines are flattened to keep the screen on one output
        // line.
        _out.WriteLine("screen: " + (GUI.lastBoxText ?? "").Replace('\n', ' '));
    }

    /// <summary>
    /// Floats are shown with up to three decimals in invariant culture; float arrays show their
    /// length and first three entries, Vector4 arrays their length and first two. A destroyed Unity
    /// object compares equal to null and prints as none.
    /// </summary>
    private static string Show(object value) => value switch
    {
        float f => f.ToString("0.###", CultureInfo.InvariantCulture),
        float[] a => $"float[{a.Length}] " + string.Join(", ", a.Take(3).Select(f => f.ToString("0.###", CultureInfo.InvariantCulture))),
        Vector4[] a => $"Vector4[{a.Length}] " + string.Join(", ", a.Take(2)),
        Object o => o == null ? "none" : $"{o.GetType().Name} {o.name}",
        null => "none",
        _ => value.ToString(),
    };

    /// <summary>
    /// Joins the names from the root down with '/', for example "Sun" or "camp/fire light".
    /// </summary>
    private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    private static T Get<T>(GameObject go) where T : Component
        => go.GetComponent<T>() ?? throw new FormatException($"{go.name} has no {typeof(T).Name}");

    private static GameObject[] Systems(GameObject weather)
        => Enumerable.Range(0, weather.transform.childCount).Select(i => weather.transform.GetChild(i).gameObject).ToArray();

    private static float Num(string[] w, int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    /// <summary>
    /// Three consecutive words from index i; a missing word raises IndexOutOfRangeException, which
    /// RunScript catches.
    /// </summary>
    private static Vector3 Vec(string[] w, int i) => new(Num(w, i), Num(w, i + 1), Num(w, i + 2));

    private static Material Opaque()
    {
        if (s_opaque != null) return s_opaque;
        s_opaque = new Material(Shader.Find("Custom/Piece")) { name = "piece" };
        // The override tag marks the shared material as opaque.
        s_opaque.SetOverrideTag("RenderType", "Opaque");
        return s_opaque;
    }

    /// <summary>A box mesh with its renderer and collider on the object itself.</summary>
    private static void Shape(GameObject go, Vector3 size)
    {
        // Unlike Part, the mesh and a collider of the same size go on the object itself.
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
        go.AddComponent<MeshRenderer>().sharedMaterial = Opaque();
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>A child part: a box of that size at that place, with its renderer.</summary>
    private static GameObject Part(GameObject parent, string name, Vector3 local, Vector3 size)
    {
        // The part takes the parent's current layer, so a kind that changes its layer must do so
        // before adding parts.
        var part = new GameObject(name) { layer = parent.layer };
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = local;
        part.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
        part.AddComponent<MeshRenderer>().sharedMaterial = Opaque();
        return part;
    }

    /// <summary>A point light with the game's light LOD and flicker; shadows as the game gives them.</summary>
    private static void Lamp(GameObject parent, string name, Vector3 local, float range, LightShadows shadows)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        var light = go.AddComponent<Light>();
        light.range = range;
        light.shadows = shadows;
        // The warm orange colour is the same for fire and torch lights.
        light.color = new Color(1f, 0.6f, 0.3f, 1f);
        // Shadow LOD is on only for shadowed lights: the fire's soft shadows turn it on, the
        // torch's none leave it off.
        go.AddComponent<LightLod>().m_shadowLod = shadows != LightShadows.None;
        go.AddComponent<LightFlicker>();
    }
}
