/*
 * Builds a screen-space dashboard panel once, in code, and refreshes it every frame while the
 * local player sits in a Fuel Cruiser. EnsureCreated makes one persistent instance, and its Awake
 * builds the canvas, panel, fuel bar and labels through CreateLabel and CreateRect, then hides the
 * panel. Update reads FuelCruiserVehicle.LocalSeatedCar and ModConfig each frame and shows or
 * hides the panel. While it is shown, Update rewrites the title, status line, fuel bar width and
 * colour, trunk line and key reminders.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FuelCruiser;

/// <summary>
/// Always-on driver HUD while seated in a Fuel Cruiser — fuel bar, trunk stash status,
/// passenger/driver role indicator, and control reminders.
/// </summary>
public class DrivingHudOverlay : MonoBehaviour
{
    /// <summary>
    /// Set by EnsureCreated; later calls return early while it is non-null.
    /// </summary>
    private static DrivingHudOverlay _instance;
    private Canvas _canvas;
    private GameObject _panelRoot;
    /// <summary>
    /// Update rewrites anchorMax.x on its RectTransform each frame to set the bar's filled width.
    /// </summary>
    private Image _fuelFillImage;
    private Text _titleText;
    private Text _fuelText;
    private Text _statusText;
    private Text _trunkText;
    private Text _controlsText;
    /// <summary>
    /// Shared by every label; BuildUi loads it before creating any label.
    /// </summary>
    private Font _uiFont;

    public static void EnsureCreated()
    {
        if (_instance != null)
        {
            return;
        }

        GameObject go = new GameObject("FuelCruiser_DrivingHUD");
        // Keeps the HUD object alive across scene loads, so one instance serves every level.
        DontDestroyOnLoad(go);
        // AddComponent runs Awake at once, so the UI is already built when _instance is assigned.
        _instance = go.AddComponent<DrivingHudOverlay>();
    }

    private void Awake()
    {
        BuildUi();
        if (_panelRoot != null)
        {
            // Starts hidden; Update shows it only once the visibility checks pass.
            _panelRoot.SetActive(false);
        }
    }

    private void BuildUi()
    {
        // Must run before any CreateLabel call, which copies this font into each Text; Arial is
        // tried only if this lookup returns null.
        _uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (_uiFont == null)
        {
            _uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 120 draws this canvas above overlay canvases with a lower order.
        _canvas.sortingOrder = 120;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        // Sizes are in 1920x1080 reference units, and matchWidthOrHeight 0.5 blends width and
        // height scaling; at 3840x2160 the 560x118 panel covers 1120x236 pixels.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        // Anchored and pivoted at bottom centre, lifted 24 units above the screen's bottom edge.
        _panelRoot = CreateRect("DashboardPanel", transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(560f, 118f));
        Image bg = _panelRoot.AddComponent<Image>();
        bg.color = new Color(0.06f, 0.07f, 0.09f, 0.84f);

        GameObject border = CreateRect("TopBorder", _panelRoot.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 3f));
        Image borderImg = border.AddComponent<Image>();
        borderImg.color = new Color(0.96f, 0.72f, 0.14f, 0.95f);

        // The title's anchors span the left 55% and the status line's the right 55%, so the two
        // share the band between 45% and 55% of the panel width.
        _titleText = CreateLabel("TitleLabel", _panelRoot.transform, new Vector2(0f, 1f), new Vector2(0.55f, 1f), new Vector2(0f, 1f), new Vector2(14f, -8f), new Vector2(-10f, 24f), 15, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.82f, 0.24f));
        _statusText = CreateLabel("StatusLabel", _panelRoot.transform, new Vector2(0.45f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -8f), new Vector2(-10f, 24f), 13, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.88f, 0.92f, 0.96f));

        // Stretches across the panel with 14 units of margin on each side (sizeDelta -28), 38
        // units below the top.
        GameObject fuelBg = CreateRect("FuelBarBg", _panelRoot.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -38f), new Vector2(-28f, 24f));
        Image fuelBgImg = fuelBg.AddComponent<Image>();
        fuelBgImg.color = new Color(0.14f, 0.15f, 0.18f, 0.95f);

        // With pivot x 0 and sizeDelta -4, the left edge sits on the bar's left, the right edge 4
        // units short, and 2 units in from top and bottom; Update narrows it by moving
        // anchorMax.x.
        GameObject fuelFill = CreateRect("FuelBarFill", fuelBg.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(-4f, -4f));
        _fuelFillImage = fuelFill.AddComponent<Image>();
        _fuelFillImage.color = new Color(0.24f, 0.92f, 0.36f, 1f);

        // Stretches over the whole bar, so the text stays centred whatever the fill width.
        _fuelText = CreateLabel("FuelValueLabel", fuelBg.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);

        _trunkText = CreateLabel("TrunkLabel", _panelRoot.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -66f), new Vector2(-28f, 22f), 13, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.82f, 0.9f, 0.95f));
        // Bottom-anchored key reminder line, 7 units above the panel's bottom edge.
        _controlsText = CreateLabel("ControlsLabel", _panelRoot.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 7f), new Vector2(-24f, 22f), 12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.72f, 0.76f, 0.82f));
    }

    private void Update()
    {
        // Without a panel there is nothing to show or update.
        if (_panelRoot == null)
        {
            return;
        }

        FuelCruiserVehicle car = FuelCruiserVehicle.LocalSeatedCar;
        // Hidden when the local player is not seated, the ShowDrivingHud option is off, or a menu
        // or chat is taking input.
        bool visible = car != null && ModConfig.ShowDrivingHud.Value && !RuntimeHelpers.IsMenuOrChatBlockingInput();
        // Calls SetActive only on a change, not every frame.
        if (_panelRoot.activeSelf != visible)
        {
            _panelRoot.SetActive(visible);
        }

        if (!visible)
        {
            return;
        }

        bool isDriver = FuelCruiserVehicle.LocalIsDriver;
        float fuelPercent = car.FuelPercent;
        // Whole-number percentage for the labels, e.g. FuelPercent 0.456 gives 46.
        int fuelPct = Mathf.RoundToInt(fuelPercent * 100f);

        _titleText.text = isDriver ? "FUEL CRUISER  [DRIVER]" : "FUEL CRUISER  [PASSENGER]";

        // Out-of-fuel is checked first, so an empty tank reads EMPTY even if EngineRunning is
        // true.
        string engineState = car.IsOutOfFuel ? "EMPTY" : (car.EngineRunning ? "ENGINE ON" : "ENGINE OFF");
        string headlightState = car.HeadlightsOn ? "BEAMS ON" : "BEAMS OFF";
        string camState = car.IsThirdPersonCamera ? "3RD CAM" : "COCKPIT";
        string stateExtra = car.IsTurboActive ? "  |  TURBO!" : "";
        _statusText.text = engineState + "  |  " + headlightState + "  |  " + camState + stateExtra;

        if (_fuelFillImage != null)
        {
            // The fill spans the fuel fraction clamped to 0..1; on the 532-unit bar, half a tank
            // gives 266 - 4 = 262 units of fill.
            _fuelFillImage.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(fuelPercent), 1f);
            // Colour tiers in order: out of fuel, the car's own low-fuel flag, under 45%, then the
            // default; the first match wins.
            if (car.IsOutOfFuel)
            {
                _fuelFillImage.color = new Color(0.75f, 0.14f, 0.12f, 1f);
            }
            else if (car.IsLowFuel)
            {
                // pulse swings between 0.3 and 1.0 about 1.4 times a second (9 rad/s), so the
                // green channel runs from 0.072 to 0.24 and the low-fuel bar flickers.
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 9f);
                _fuelFillImage.color = new Color(1f, 0.24f * pulse, 0.12f, 1f);
            }
            else if (fuelPercent < 0.45f)
            {
                _fuelFillImage.color = new Color(0.98f, 0.68f, 0.14f, 1f);
            }
            else
            {
                _fuelFillImage.color = new Color(0.22f, 0.88f, 0.36f, 1f);
            }
        }

        if (car.IsOutOfFuel)
        {
            _fuelText.text = "OUT OF FUEL — FIND RED JERRY CANS!";
        }
        else if (car.IsLowFuel)
        {
            // Current liters get one decimal and capacity none, e.g. 7.2 of 60 L shows "LOW FUEL:
            // 12%  (7.2L / 60L)".
            _fuelText.text = $"LOW FUEL: {fuelPct}%  ({car.CurrentFuel:0.0}L / {car.MaxFuel:0}L)";
        }
        else
        {
            _fuelText.text = $"FUEL: {fuelPct}%  ({car.CurrentFuel:0.0}L / {car.MaxFuel:0}L)";
        }

        int spareCans = car.GetStowedCanCount();
        // The loot value appears only when positive, with group separators, e.g. " ($12,500)".
        string lootSuffix = car.TrunkLootValue > 0 ? $" (${car.TrunkLootValue:N0})" : "";
        _trunkText.text = $"TRUNK CARGO: {car.TrunkLootCount} item(s){lootSuffix}   |   SPARE CANS: {spareCans}";

        // Key names are read from config every frame, so a rebinding shows up on the next frame.
        string interactKey = RuntimeHelpers.KeyLabel(ModConfig.InteractKey.Value);
        string headlightKey = RuntimeHelpers.KeyLabel(ModConfig.HeadlightsKey.Value);
        string hornKey = RuntimeHelpers.KeyLabel(ModConfig.HornKey.Value);
        string camKey = RuntimeHelpers.KeyLabel(ModConfig.CameraToggleKey.Value);
        string ignKey = RuntimeHelpers.KeyLabel(ModConfig.IgnitionKey.Value);
        string flipKey = RuntimeHelpers.KeyLabel(ModConfig.UnflipKey.Value);
        string turboKey = RuntimeHelpers.KeyLabel(ModConfig.TurboKey.Value);
        string handKey = RuntimeHelpers.KeyLabel(ModConfig.HandbrakeKey.Value);
        // Drivers get the full control list; passengers see only camera, horn and exit.
        _controlsText.text = isDriver
            ? "[WASD] Drive  [" + turboKey + "] Turbo  [" + handKey + "] Drift  [" + headlightKey + "] Lights  [" + hornKey + "] Horn  [" + camKey + "] Cam  [" + ignKey + "] Ign  [" + flipKey + "] Unflip  [" + interactKey + "] Exit"
            : "[" + camKey + "] Switch Camera   [" + hornKey + "] Horn   [" + interactKey + "] Exit Passenger Seat";
    }

    private GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 sizeDelta)
    {
        GameObject go = new GameObject(name);
        // worldPositionStays false keeps the values set below relative to the new parent.
        go.transform.SetParent(parent, false);
        // Adding a RectTransform to a new GameObject replaces its plain Transform, so the anchors
        // and pivot below take effect.
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = sizeDelta;
        return go;
    }

    private Text CreateLabel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 sizeDelta, int fontSize, FontStyle style, TextAnchor align, Color color)
    {
        GameObject go = CreateRect(name, parent, anchorMin, anchorMax, pivot, pos, sizeDelta);
        Text text = go.AddComponent<Text>();
        text.font = _uiFont;
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.alignment = align;
        text.color = color;
        // Overflow on both axes lets long status or control lines run past the rect instead of
        // wrapping or being cut off.
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // Drop shadow offset 1.2 units right and 1.2 down.
        Shadow shadow = go.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
        shadow.effectDistance = new Vector2(1.2f, -1.2f);
        return text;
    }
}
