// Stand-in for the host game's own types, which cannot be had here. It holds the members the
// plug-in and RuntimeHelpers call, and no game logic beyond what lets them run: the run's state,
// a plainly generated level with its level points and the local player, the camera, and what the
// game would show or hear, kept where a host can read it. LevelGenerator.Generate and the members
// marked "host" are the stand-in's own, for the program that plays the game's part.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

/// <summary>
/// The stand-in's own: the kinds of level the run can be on.
/// </summary>
public enum LevelKind
{
    MainMenu,
    Lobby,
    LobbyMenu,
    Arena,
    Tutorial,
    Level,
    Shop
}

public class GameManager
{
    public static GameManager instance = new GameManager();

    /// <summary>
    /// 0 is single player, 1 is multiplayer.
    /// </summary>
    public int gameMode;
}

public class RunManager
{
    public static RunManager instance = new RunManager();

    public LevelKind levelCurrent = LevelKind.MainMenu;

    // Both end the level as the game does: the scene is unloaded and generation is undone. They
    // are real methods so that Harmony can patch them.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool completedLevel, bool levelFailed)
    {
        LevelGenerator.Instance.Generated = false;
        EngineHost.UnloadScene();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        LevelGenerator.Instance.Generated = false;
        EngineHost.UnloadScene();
    }
}

public class LevelGenerator
{
    public static LevelGenerator Instance = new LevelGenerator();

    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private const float EyeHeight = 1.5f;

    /// <summary>
    /// Host: unloads the current scene and generates a plain level of the given kind: a floor, a
    /// start room holding the truck with its Truck point, rooms with level points from a few to
    /// about 35 m away (one an extraction room), and the local player with the camera at eye
    /// height. Then generation is done.
    /// </summary>
    public static void Generate(LevelKind kind, bool withPoints = true)
    {
        EngineHost.UnloadScene();
        SemiFunc.ClearRecords();
        RunManager.instance.levelCurrent = kind;
        Instance = new LevelGenerator();

        var floor = new GameObject("Floor");
        BoxCollider floorBox = floor.AddComponent<BoxCollider>();
        floorBox.center = new Vector3(0f, -0.5f, 0f);
        floorBox.size = new Vector3(140f, 1f, 140f);

        var truck = new GameObject("Truck");
        truck.transform.position = new Vector3(0f, 0f, -5f);
        BoxCollider truckBox = truck.AddComponent<BoxCollider>();
        truckBox.center = new Vector3(0f, 1.2f, 0f);
        truckBox.size = new Vector3(2.6f, 2.4f, 5f);

        if (withPoints)
        {
            RoomVolume start = Room("StartRoom", Vector3.zero, truckRoom: true, extraction: false);
            Point(start, Vector3.zero, truckPoint: true, inStartRoom: true);
            Point(start, new Vector3(3f, 0f, 3f), truckPoint: false, inStartRoom: true);
            Vector3[] spots =
            {
                new Vector3(8f, 0f, 4f), new Vector3(10f, 0f, -6f), new Vector3(-14f, 0f, 6f), new Vector3(-18f, 0f, -2f),
                new Vector3(20f, 0f, 12f), new Vector3(24f, 0f, -10f), new Vector3(-6f, 0f, 22f), new Vector3(4f, 0f, -26f),
                new Vector3(-28f, 0f, -18f), new Vector3(29f, 0f, 19f)
            };
            for (int i = 0; i < spots.Length; i += 2)
            {
                RoomVolume room = Room("Room_" + (i / 2), spots[i], truckRoom: false, extraction: false);
                Point(room, spots[i], truckPoint: false, inStartRoom: false);
                Point(room, spots[i + 1], truckPoint: false, inStartRoom: false);
            }
            RoomVolume extraction = Room("ExtractionRoom", new Vector3(0f, 0f, 34f), truckRoom: false, extraction: true);
            Point(extraction, new Vector3(0f, 0f, 34f), truckPoint: false, inStartRoom: false);
        }

        var player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 0f, 2f);
        BoxCollider body = player.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        player.AddComponent<Rigidbody>().mass = 70f;
        player.AddComponent<PhotonView>().OwnerActorNr = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
        player.AddComponent<PlayerController>();
        PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();

        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraAim>();
        cam.AddComponent<CameraPosition>().Place();

        Instance.Generated = true;
    }

    private static RoomVolume Room(string name, Vector3 position, bool truckRoom, bool extraction)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        RoomVolume room = go.AddComponent<RoomVolume>();
        room.Truck = truckRoom;
        room.Extraction = extraction;
        return room;
    }

    private static void Point(RoomVolume room, Vector3 position, bool truckPoint, bool inStartRoom)
    {
        var go = new GameObject("LevelPoint");
        go.transform.SetParent(room.transform, false);
        go.transform.position = position;
        LevelPoint point = go.AddComponent<LevelPoint>();
        point.Room = room;
        point.Truck = truckPoint;
        point.inStartRoom = inStartRoom;
        Instance.LevelPathPoints.Add(point);
    }

    /// <summary>
    /// Host: places a monster standing at the given spot: the enemy with its health, and its
    /// rigid body with a collider the physics sees.
    /// </summary>
    public static EnemyHealth SpawnEnemy(Vector3 position)
    {
        var root = new GameObject("Enemy");
        root.transform.position = position;
        Enemy enemy = root.AddComponent<Enemy>();
        EnemyHealth health = root.AddComponent<EnemyHealth>();
        var bodyObject = new GameObject("EnemyRigidbody");
        bodyObject.transform.SetParent(root.transform, false);
        BoxCollider box = bodyObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.8f, 0f);
        box.size = new Vector3(0.8f, 1.6f, 0.8f);
        bodyObject.AddComponent<Rigidbody>().mass = 80f;
        bodyObject.AddComponent<EnemyRigidbody>().enemy = enemy;
        return health;
    }

    /// <summary>
    /// Host: places a loose valuable worth the given dollars at the given spot.
    /// </summary>
    public static ValuableObject SpawnValuable(Vector3 position, float dollars)
    {
        var go = new GameObject("Valuable");
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.1f, 0f);
        box.size = new Vector3(0.2f, 0.2f, 0.2f);
        go.AddComponent<Rigidbody>().mass = 2f;
        go.AddComponent<PhysGrabObject>();
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValueCurrent = dollars;
        return valuable;
    }
}

public static class SemiFunc
{
    /// <summary>
    /// Host: every focus message shown, oldest first.
    /// </summary>
    public static readonly List<string> FocusMessages = new List<string>();

    /// <summary>
    /// Host: every camera shake, as its strength.
    /// </summary>
    public static readonly List<float> CameraShakes = new List<float>();

    /// <summary>
    /// Host: where and how far monsters were alerted.
    /// </summary>
    public static readonly List<(Vector3 position, float range)> Investigations = new List<(Vector3, float)>();

    internal static void ClearRecords()
    {
        FocusMessages.Clear();
        CameraShakes.Clear();
        Investigations.Clear();
        ItemInfoExtraUI.instance.LastText = null;
        VehicleUI.instance.ShownSpeed = null;
    }

    public static bool IsMainMenu() => RunManager.instance.levelCurrent == LevelKind.MainMenu;
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == LevelKind.Lobby;
    public static bool RunIsLobbyMenu() => RunManager.instance.levelCurrent == LevelKind.LobbyMenu;
    public static bool RunIsArena() => RunManager.instance.levelCurrent == LevelKind.Arena;
    public static bool RunIsTutorial() => RunManager.instance.levelCurrent == LevelKind.Tutorial;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == LevelKind.Level;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == LevelKind.Shop;
    public static bool LevelGenDone() => LevelGenerator.Instance.Generated;
    public static bool IsMultiplayer() => GameManager.instance.gameMode == 1;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    public static List<LevelPoint> LevelPointsGetAll() => LevelGenerator.Instance.LevelPathPoints;

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.All;

    public static Camera MainCamera() => CameraAim.Instance != null ? CameraAim.Instance.GetComponent<Camera>() : null;

    public static Vector2 InputMovement()
    {
        Keyboard k = Keyboard.current;
        float x = (k[Key.D].isPressed ? 1f : 0f) - (k[Key.A].isPressed ? 1f : 0f);
        float y = (k[Key.W].isPressed ? 1f : 0f) - (k[Key.S].isPressed ? 1f : 0f);
        return new Vector2(x, y);
    }

    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time) => FocusMessages.Add(message);

    public static void CameraShake(float strength, float time) => CameraShakes.Add(strength);

    public static void CameraShakeImpact(float strength, float time) => CameraShakes.Add(strength);

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly) => Investigations.Add((position, range));
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public RoomVolume Room;
    public bool inStartRoom;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Rigidbody rb;
    private float _kinematicTimer;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    public void Kinematic(float time)
    {
        _kinematicTimer = time;
        rb.isKinematic = true;
    }

    // This player is moved by the host, not by input, so there is nothing to lock.
    public void InputDisable(float time)
    {
    }

    public void CrouchOverride(float time)
    {
    }

    private void Update()
    {
        if (_kinematicTimer > 0f)
        {
            _kinematicTimer -= Time.deltaTime;
            if (_kinematicTimer <= 0f)
            {
                rb.isKinematic = false;
            }
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

    public bool isDisabled;
    public bool deadSet;
    public PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public float aimHorizontal;
    public float aimVertical;

    private void Awake() => Instance = this;

    public void SetPlayerAim(Quaternion rotation, bool setSmooth)
    {
        Vector3 euler = rotation.eulerAngles;
        aimHorizontal = euler.y;
        aimVertical = euler.x > 180f ? euler.x - 360f : euler.x;
    }
}

/// <summary>
/// Places the camera at the player's eyes, or where the plug-in overrides it, looking along the
/// aim.
/// </summary>
public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;

    private Vector3 _overridePosition;
    private float _overrideTimer;

    private void Awake() => instance = this;

    public void OverridePosition(Vector3 position, float time)
    {
        _overridePosition = position;
        _overrideTimer = time;
    }

    private void LateUpdate() => Place();

    internal void Place()
    {
        if (_overrideTimer > 0f)
        {
            transform.position = _overridePosition;
            _overrideTimer -= Time.deltaTime;
        }
        else if (PlayerController.instance != null)
        {
            transform.position = PlayerController.instance.transform.position + Vector3.up * 1.5f;
        }
        CameraAim aim = GetComponent<CameraAim>();
        transform.rotation = Quaternion.Euler(aim.aimVertical, aim.aimHorizontal, 0f);
    }
}

public class ChatManager
{
    public static ChatManager instance = new ChatManager();

    public bool chatActive;
}

public class MenuPage
{
}

public class MenuManager
{
    public static MenuManager instance = new MenuManager();

    public MenuPage currentMenuPage;
}

public class VehicleUI
{
    public static VehicleUI instance = new VehicleUI();

    /// <summary>
    /// Host: the speed last shown.
    /// </summary>
    public float? ShownSpeed;

    public void ShowSpeed(float speed) => ShownSpeed = speed;
}

public class ItemInfoExtraUI
{
    public static ItemInfoExtraUI instance = new ItemInfoExtraUI();

    /// <summary>
    /// Host: the prompt last shown.
    /// </summary>
    public string LastText;

    public void ItemInfoText(string message, Color color) => LastText = message;
}

public class AudioManager
{
    public static AudioManager instance = new AudioManager();

    public AudioMixerGroup SoundMasterGroup = new AudioMixerGroup { name = "SoundMaster" };
}

public class MapCustom : MonoBehaviour
{
    /// <summary>
    /// Host: the markers the map shows.
    /// </summary>
    public static readonly List<MapCustom> OnMap = new List<MapCustom>();

    public bool autoAdd;
    public Sprite sprite;
    public Color color;
    public float fadeAlpha;

    // As in the game, a marker set to add itself appears once the object has started.
    private void Start()
    {
        if (autoAdd)
        {
            OnMap.Add(this);
        }
    }

    public void Hide() => OnMap.Remove(this);

    private void OnDestroy() => OnMap.Remove(this);
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public bool grabbed;

    /// <summary>
    /// Host: the fragility the object was last given.
    /// </summary>
    public float? FragilityOverride;

    private void Awake() => rb = GetComponent<Rigidbody>();

    public void OverrideFragility(float fragility) => FragilityOverride = fragility;
}

public class PlayerTumble : MonoBehaviour
{
}

public class Enemy : MonoBehaviour
{
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, Vector3 hurtDirection) => health -= damage;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
}
