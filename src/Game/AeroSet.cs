using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;
using DriftCity.Net;

namespace DriftCity.Game
{
// ============================================================================
// CAR AERO SETTING (dialogCode 3900000). Distribute points among four aero
// stats; each max 3, the whole budget must be spent before applying.
// ============================================================================
public static class AeroSet
{
    public const int Dialog = 3900000;     // AeroSet.xml dialogCode
    public const int Budget = 6;
    public const int StatMax = 3;

    private const string P = "ID_AEROSET_";
    static NuiView view;
    static UiManager hooked;
    static readonly int[] pts = new int[4];
    static OwnedCar editing;
    static Action<bool> done;
    static HashSet<int> aeroCars;
    public static NuiView View => view;
    /// <summary>
    /// For example, points 3, 2, 1, 0 leave 6 − 6 = 0 free.
    /// </summary>
    public static int Free => Budget - pts[0] - pts[1] - pts[2] - pts[3];
    public static IReadOnlyList<int> Points => pts;
    public static string LastText { get; private set; }

    /// Cars marked with "AeroSet" = 1 in vehiclelist.xlt take the set.
    public static bool CarTakesAeroSet(int vehicleIndex)
    {
        // The table is parsed once, on first use. If reading or parsing throws, the set stays
        // empty and is never retried, so no car takes the aero set.
        if (aeroCars == null)
        {
            aeroCars = new HashSet<int>();
            try
            {
                var v = XltTable.Parse(DriftCityData.Files.Read("init\\vehiclelist.xlt"), 3);
                foreach (var r in v.Rows) if (v.Get(r, "AeroSet", "") == "1") aeroCars.Add(v.GetInt(r, "Index", -1));
            }
            catch (Exception e) { Debug.LogWarning("aeroset: " + e.Message); }
        }
        return aeroCars.Contains(vehicleIndex);
    }
    /// A car takes the set when the XLT says it does.
    public static bool Allowed(OwnedCar car) => car != null && car.Aero >= 0 && CarTakesAeroSet(car.VehicleIndex);
    public static (int aeroS, int camber, int aeroP, int ab) Bonus(OwnedCar car)
    {
        int G(int i) => Mathf.Clamp(car.AeroPoints[i], 0, StatMax);
        // A car that is not allowed, or has fewer than four entries, gets no bonus. Stored values
        // are clamped, so 5 reads as 3 and -1 reads as 0.
        return Allowed(car) && car.AeroPoints != null && car.AeroPoints.Length >= 4 ? (G(0), G(1), G(2), G(3)) : (0, 0, 0, 0);
    }

    /// Offers the setting while the car's budget is not yet spent.
    public static void Offer(OwnedCar car)
    {
        if (!Allowed(car)) return;
        // Raw stored values are summed without clamping. A car with no points array counts as 0
        // spent, so the dialog opens.
        int spent = 0; if (car.AeroPoints != null) foreach (var p in car.AeroPoints) spent += p;
        if (spent < Budget) Open(car);
    }

    public static void Open(OwnedCar car, Action<bool> onDone = null)
    {
        var ui = UiManager.Instance;
        if (!ui || car == null) { onDone?.Invoke(false); return; }
        if (!Allowed(car)) { UiPopup.Message("This car takes no aero set."); onDone?.Invoke(false); return; }
        Hook(ui);
        if (!view) { view = ui.Open(Dialog); EventArtFallback.Apply(view); }
        if (!view) { onDone?.Invoke(false); return; }
        editing = car; done = onDone;
        // Entries the car lacks start at 0, and stored values are clamped into 0..StatMax.
        for (int i = 0; i < 4; i++) pts[i] = car.AeroPoints != null && i < car.AeroPoints.Length ? Mathf.Clamp(car.AeroPoints[i], 0, StatMax) : 0;
        // Hide the gain/text slots beside each stat.
        for (int c = 1; c <= 4; c++)
        { view.SetVisible("ID_AEROSET_ETC_OPTION" + c, false); view.SetVisible("ID_AEROSET_FIELD_OPTION" + c, false); }
        // Covers 1-4 hidden, 5-8 shown.
        for (int c = 1; c <= 8; c++) view.SetVisible("ID_AEROSET_COVER" + c, c > 4);
        Refresh();
    }

    static void Hook(UiManager ui)
    {
        // Handlers are registered once per UiManager instance.
        if (hooked == ui) return;
        hooked = ui;
        for (int i = 0; i < 4; i++)
        {
            // Each lambda needs its own copy of the index. Capturing i directly would give every
            // handler the loop variable's final value.
            int k = i;
            ui.On(P + "OPTION" + (k + 1) + "_UP", _ => Up(k));
            ui.On(P + "OPTION" + (k + 1) + "_DOWN", _ => Down(k));
        }
        // OK applies through Progress.Op, then closes the dialog.
        ui.On("ID_AEROSET_OK", _ => Ok());
        ui.On("ID_AEROSET_CANCEL", _ => Close(false));
        ui.On("ID_AEROSET_CLOSE", _ => Close(false));
    }

    /// <summary>
    /// With free points left, Up raises the stat up to StatMax. Once the budget is spent, Up resets
    /// this stat to 0 and frees its points instead.
    /// </summary>
    public static void Up(int k)   { if (Free > 0 && pts[k] < StatMax) pts[k]++; else if (Free <= 0) pts[k] = 0; Refresh(); }
    public static void Down(int k) { if (pts[k] > 0) pts[k]--; Refresh(); }
    static void Refresh()
    {
        if (!view) return;
        view.SetText("ID_AEROSET_FREE_POINT", Free.ToString());
        for (int i = 0; i < 4; i++) view.SetText("ID_AEROSET_OPTION" + (i + 1), pts[i].ToString());
    }
    public static void Ok(bool confirmed = false)
    {
        // Does nothing once Close has cleared the car being edited.
        if (editing == null) return;
        if (Free > 0)
        {
            LastText = MissionText.Get("11014");   // points remain
            UiPopup.Message(LastText);
            return;
        }
        if (!confirmed)
        {
            // Confirmation: Yes applies, No keeps the dialog.
            UiPopup.Show(MissionText.Get("11041"), b => { if (b == "ID_POPUP_YES") Ok(true); }, "ID_POPUP_YES", "ID_POPUP_NO");
            return;
        }
        var car = editing;
        var profile = PlayerProfile.Current;
        // The index is -1 when there is no profile or the car is not in its list.
        int idx = profile != null ? profile.Cars.IndexOf(car) : -1;
        // The points are snapshotted so that Up/Down presses during the request change neither
        // what is sent nor what is applied.
        int[] values = new int[4]; Array.Copy(pts, values, 4);
        // Sends the car index and four gains, then applies them on success.
        Progress.Op("aero.set", new Dictionary<string, object> {
            ["car"] = idx,
            ["points"] = new List<object> { values[0], values[1], values[2], values[3] }
        }, () => { car.AeroPoints = values; return new Progress.Result { Ok = true }; }, r =>
        {
            // On failure the dialog stays open with the edited points.
            if (!r.Ok) return;
            LastText = MissionText.Get("11064");   // success
            ChatBox.System(LastText);
            if (GameFlow.Instance) GameFlow.Instance.ApplyCarStats();
            Close(true);
        });
    }
    static void Close(bool ok)
    {
        var ui = UiManager.Instance;
        if (view) { if (ui) ui.Close(view); else UnityEngine.Object.Destroy(view.gameObject); }
        // State is cleared before the callback runs, so the callback can call Open again without
        // this Close wiping the new session.
        view = null; editing = null; var cb = done; done = null; cb?.Invoke(ok);
    }
}

// ============================================================================
// RETRO-ARCADE LOOK — a camera filter toggled in the options. The post shader
// does the whole frame in one pass; the field of view widens with speed.
// ============================================================================

/// Attach to the main camera. Edges need the depth-normals buffer, hence the
/// DepthTextureMode flag.
[RequireComponent(typeof(Camera))]
public sealed class ArcadeLook : MonoBehaviour
{
    const string Pref = "dc_arcade_look";
    /// <summary>
    /// Setting the flag saves it immediately and reapplies the shader globals and the environment.
    /// </summary>
    public static bool Enabled { get => PlayerPrefs.GetInt(Pref, 0) == 1; set { PlayerPrefs.SetInt(Pref, value ? 1 : 0); PlayerPrefs.Save(); ApplyGlobals(); ApplyEnvironment(); } }
    public static void Attach(Camera camera)
    {
        if (!camera) return;
        if (!camera.GetComponent<ArcadeLook>()) camera.gameObject.AddComponent<ArcadeLook>();
        ApplyGlobals();
    }

    public float Saturation = 1.35f, Contrast = 1.06f, EdgeStrength = 0.85f, EdgeFar = 0.25f, Vignette = 0.28f, InkWidth = 1.2f;
    public float BaseFov = 60f, SpeedFov = 12f;   // wider with speed

    Camera cam;
    Material post;
    float speed01;

    void OnEnable()
    {
        cam = GetComponent<Camera>();
        cam.depthTextureMode |= DepthTextureMode.DepthNormals;   // edge pass reads scene depth and normals
        ApplyGlobals();
    }
    /// Global toon shader settings.
    public static void ApplyGlobals()
    {
        Shader.SetGlobalFloat("_DCToon", Enabled ? 1f : 0f);
        Shader.SetGlobalFloat("_DCToonShade", 0.64f);
        Shader.SetGlobalFloat("_DCToonRim", 0.65f);
        Shader.SetGlobalColor("_DCToonShadeTint", new Color(0.74f, 0.8f, 1f));
    }

    static Material sky, originalSky;
    /// Sky, sun, ambient light and fog for the look; when off, the original sky
    /// returns and the camera clears to the fog colour.
    public static void ApplyEnvironment()
    {
        var sun = OriginalLook.Sun();
        var camera = Camera.main;
        if (!Enabled)
        {
            // The original is put back only while the toon sky is the active skybox. Any other
            // skybox is left alone.
            if (sky && RenderSettings.skybox == sky) RenderSettings.skybox = originalSky;
            if (camera) { camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = OriginalLook.Current.FogColor; }
            return;
        }
        if (camera) camera.clearFlags = CameraClearFlags.Skybox;
        if (!sky)
        {
            var sh = Shader.Find("DriftCity/ToonSky");
            if (sh) sky = new Material(sh) { name = "Toon Sky" };
        }
        if (sky)
        {
            // The current skybox is remembered only when it is not the toon sky. Repeated calls
            // therefore never store the toon sky as the original.
            if (RenderSettings.skybox != sky) originalSky = RenderSettings.skybox;
            RenderSettings.skybox = sky;
            // The sky shader receives the direction towards the sun, which is the light's forward
            // vector negated.
            if (sun) sky.SetVector("_SunDir", -sun.transform.forward);
        }
        if (sun)
        {
            sun.color = new Color(1f, 0.96f, 0.88f); sun.intensity = 0.95f; sun.shadowStrength = 0.75f;
        }
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.50f, 0.58f, 0.76f);      // blue sky
        RenderSettings.ambientEquatorColor = new Color(0.46f, 0.49f, 0.56f);
        RenderSettings.ambientGroundColor = new Color(0.30f, 0.29f, 0.33f);
        // Far tarmac fades to a blue wash.
        RenderSettings.fogColor = new Color(0.70f, 0.86f, 1f);
        RenderSettings.fogStartDistance = 500f; RenderSettings.fogEndDistance = 2600f;
    }

    void LateUpdate()
    {
        var flow = GameFlow.Instance;
        var car = flow ? flow.PlayerCar : null;
        float target = 0f;
        // Speed counts from 120 to 240 km/h. For example, 180 km/h gives 0.5 × 0.7 = 0.35, and
        // boosting adds 0.6 for 0.95. Totals above 1 are clamped, so the field of view stays at or
        // below BaseFov + SpeedFov (72 by default).
        if (car && Enabled) target = Mathf.Clamp01((car.SpeedKmh - 120f) / 120f) * 0.7f + (car.Boosting ? 0.6f : 0f);
        // Moves at 2.5 per second, so going from 0 to 1 takes 0.4 s.
        speed01 = Mathf.MoveTowards(speed01, Mathf.Clamp01(target), Time.deltaTime * 2.5f);
        // On the chase camera: widen the field of view with boost / high speed.
        if (cam && Enabled && GetComponent<ChaseCamera>()) cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, BaseFov + (Enabled ? speed01 * SpeedFov : 0f), 1f - Mathf.Exp(-5f * Time.deltaTime));
    }

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // Menus are left unfiltered, except the custom shop.
        if (!Enabled || Menus.DealerOpen || ((OriginalMenus.IsOpen && !CustomShop.IsActive))) { Graphics.Blit(src, dst); return; }
        if (!post)
        {
            var sh = Shader.Find("Hidden/DriftCity/ArcadePost");
            // Without the shader, frames pass through unfiltered and the lookup is tried again
            // next frame.
            if (!sh) { Graphics.Blit(src, dst); return; }
            // The material is not saved with the scene; OnDestroy releases it.
            post = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        }
        post.SetFloat("_Saturation", Saturation);
        post.SetFloat("_Contrast", Contrast);
        post.SetFloat("_EdgeStrength", EdgeStrength);
        post.SetFloat("_EdgeFar", EdgeFar);
        post.SetFloat("_Vignette", Vignette);
        post.SetFloat("_InkWidth", InkWidth);
        post.SetFloat("_Speed", speed01);
        post.SetColor("_InkColor", new Color(0.06f, 0.05f, 0.09f));
        Graphics.Blit(src, dst, post);
    }

    void OnDestroy() { if (post) Destroy(post); }
}
}
