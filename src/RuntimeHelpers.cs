/*
 * Gives the plug-in one place to read game state, Photon room membership, keyboard and camera aim,
 * and builds the materials and placeholder art its builders use. Player lookups go through the
 * game's player list and Photon's player list. Each placeholder texture and sprite is created on
 * its first request and cached in a static field that every caller then shares. Paint colours are
 * worked out from the theme and seed alone.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace FuelCruiser;

/// <summary>
/// The plug-in's one window on the game, Photon and the Input System, plus the materials and
/// placeholder art its builders share.
/// </summary>
public static class RuntimeHelpers
{
    /// <summary>
    /// Filled lazily by the getters below, so nothing is created until a builder first asks.
    /// </summary>
    private static Texture2D _jerryCanSideTexture;
    private static Texture2D _paintGrainTexture;
    private static Texture2D _diamondPlateTexture;
    private static Texture2D _hazardStripeTexture;
    private static Sprite _carMapSprite;
    private static Sprite _fuelMapSprite;

    /// <summary>
    /// Single player counts as actor 1, so carrier and seat ids stay above 0 there too.
    /// </summary>
    public static int GetLocalPlayerActorId()
    {
        // All three must hold; in single player, or before the room is joined, the id falls back
        // to 1.
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
        {
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }

        return 1;
    }

    public static PlayerAvatar GetLocalPlayerAvatar()
    {
        // A destroyed avatar is returned as a plain null, so callers need no engine null check.
        return PlayerAvatar.instance != null ? PlayerAvatar.instance : null;
    }

    public static bool IsPlayerDeadOrDisabled(PlayerAvatar avatar)
    {
        // A null avatar counts as dead, so callers can pass a failed lookup straight in.
        return avatar == null || avatar.isDisabled || avatar.deadSet;
    }

    public static PlayerAvatar FindPlayerByActorId(int actorId)
    {
        // The first avatar whose view is owned by the actor wins, and null comes back if none
        // matches or the list is empty.
        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == actorId)
            {
                return avatar;
            }
        }

        return null;
    }

    public static bool IsActorInPhotonRoom(int actorId)
    {
        // Outside a room this is false even for actor 1, though GetLocalPlayerActorId reports 1
        // there.
        if (!PhotonNetwork.InRoom)
        {
            return false;
        }

        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (player.ActorNumber == actorId)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsMenuOrChatBlockingInput()
    {
        // Either an open chat or any open menu page blocks input.
        return (ChatManager.instance != null && ChatManager.instance.chatActive)
            || (MenuManager.instance != null && MenuManager.instance.currentMenuPage != null);
    }

    public static bool KeyIsHeld(Key key)
    {
        // With no keyboard attached, the key reads as not held instead of throwing.
        return Keyboard.current != null && Keyboard.current[key].isPressed;
    }

    public static bool KeyWasPressed(Key key)
    {
        // True only on the frame the press began, so holding a key fires once.
        return Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
    }

    public static string KeyLabel(Key key)
    {
        return key.ToString();
    }

    public static void AddCameraYawDelta(float degrees)
    {
        if (CameraAim.Instance != null)
        {
            // Adds to the current aim with no wrapping into 0–360.
            CameraAim.Instance.aimHorizontal += degrees;
        }
    }

    public static Material CreateMaterial(Color color, float metallic, float smoothness, Color? emission = null, Texture2D texture = null, bool transparent = false)
    {
        var material = new Material(Shader.Find("Standard"));
        material.color = color;
        // "_Glossiness" is the Standard shader's name for smoothness.
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Glossiness", smoothness);
        if (texture != null)
        {
            material.mainTexture = texture;
        }

        if (emission.HasValue)
        {
            SetMaterialEmission(material, emission.Value);
        }

        if (transparent)
        {
            // The Standard shader's Fade mode, which blends by the colour's alpha.
            material.SetFloat("_Mode", 2f);
            material.EnableKeyword("_ALPHABLEND_ON");
            // The transparent queue draws the object after opaque geometry, so blending shows what
            // lies behind it.
            material.renderQueue = (int)RenderQueue.Transparent;
        }

        return material;
    }

    public static void SetMaterialColor(Material material, Color color)
    {
        if (material != null)
        {
            material.color = color;
        }
    }

    public static void SetMaterialEmission(Material material, Color color)
    {
        if (material != null)
        {
            // Without this keyword the Standard shader ignores the emission colour.
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color);
        }
    }

    // The art is missing, so each texture and sprite is a small blank placeholder, made once.
    public static Texture2D GetJerryCanSideTexture() => _jerryCanSideTexture ??= Placeholder("FC_JerryCanSide");

    public static Texture2D GetPaintGrainTexture() => _paintGrainTexture ??= Placeholder("FC_PaintGrain");

    public static Texture2D GetDiamondPlateTexture() => _diamondPlateTexture ??= Placeholder("FC_DiamondPlate");

    public static Texture2D GetHazardStripeTexture() => _hazardStripeTexture ??= Placeholder("FC_HazardStripe");

    public static Sprite GetCarMapSprite() => _carMapSprite ??= PlaceholderSprite("FC_CarMapIcon");

    public static Sprite GetFuelMapSprite() => _fuelMapSprite ??= PlaceholderSprite("FC_FuelMapIcon");

    private static Texture2D Placeholder(string name)
    {
        return new Texture2D(8, 8) { name = name };
    }

    private static Sprite PlaceholderSprite(string name)
    {
        Texture2D texture = Placeholder(name);
        // The sprite covers the whole 8×8 texture, with its pivot at the centre.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// The theme's colour, shifted by up to 0.04 a channel by the seed. It depends on nothing but
    /// its arguments, so every client paints a car alike from the seed it was sent.
    /// </summary>
    public static Color ResolvePaintColor(PaintTheme theme, int colorSeed)
    {
        // Any theme other than SalvageYellow falls back to white.
        Color baseColor = theme == PaintTheme.SalvageYellow ? new Color(0.93f, 0.7f, 0.14f) : Color.white;
        // Multiplying spreads the seed's bits across the three bytes Shift reads; unchecked lets
        // the product wrap instead of throwing. Seed 0 gives hash 0, every shift is −0.04, and
        // SalvageYellow becomes (0.89, 0.66, 0.10).
        uint hash = unchecked((uint)colorSeed * 2654435761u);
        return new Color(
            Mathf.Clamp01(baseColor.r + Shift(hash, 0)),
            Mathf.Clamp01(baseColor.g + Shift(hash, 8)),
            Mathf.Clamp01(baseColor.b + Shift(hash, 16)),
            1f);
    }

    private static float Shift(uint hash, int bits)
    {
        // One byte of the hash, 0 to 255, maps onto −0.04 to +0.04: byte 255 gives +0.04 and byte
        // 0 gives −0.04.
        return (((hash >> bits) & 0xFF) / 255f - 0.5f) * 0.08f;
    }

    public static bool IsLevelPointInStartRoom(LevelPoint levelPoint)
    {
        // A null point counts as outside the start room.
        return levelPoint != null && levelPoint.inStartRoom;
    }

    public static int GetValuableDollarValue(ValuableObject valuable)
    {
        // Rounds to the nearest whole dollar; a null valuable is worth 0.
        return valuable != null ? Mathf.RoundToInt(valuable.dollarValueCurrent) : 0;
    }
}
