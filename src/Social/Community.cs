/*
 * Runs the social window and the crew mark. Community opens the window's frame, registers its
 * button handlers once per UiManager, and picks a starting tab after mail and crew data load; Show
 * then hides every page but the chosen one and marks its tab control. CrewMarkUpload reads a
 * picture from a hook or the save folder and resamples it into a 32x32 PNG under the byte limit.
 * Online it posts the mark to the server; offline it writes a per-crew file. Remember, For and
 * ClearCache share one texture cache, so a mark stored by an upload is served by For without
 * another request.
 */
using System;
using System.Collections.Generic;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DriftCity.Social
{
public static class Community
{
    public enum Tab
    {
        Default,
        MyTeam,
        MyFriend,
        Note
    }

    public const int Frame = 3970000;
    /// <summary>
    /// The open window, or null once closed; IsOpen and View read it through Unity's object truth
    /// test, so a destroyed frame also counts as closed.
    /// </summary>
    static NuiView frame;
    /// <summary>
    /// The UiManager the handlers were last registered on; Hook compares against it so handlers are
    /// added once per manager, and again for a new one.
    /// </summary>
    static UiManager hooked;
    public static Tab Current { get; private set; }
    public static bool IsOpen
    {
        get
        {
            return frame;
        }
    }
    public static NuiView View
    {
        get
        {
            return frame;
        }
    }

    static void Hook()
    {
        var m = UiManager.Instance;
        if (!m || hooked == m)
        {
            return;
        }
        hooked = m;
        m.On(
        "ID_COMM_BASE_MYTEAM",
        delegate (NuiView _)
        {
            Select(Tab.MyTeam);
        }
        );
        m.On(
        "ID_COMM_BASE_MYFRIEND",
        delegate (NuiView _)
        {
            Select(Tab.MyFriend);
        }
        );
        m.On(
        "ID_COMM_BASE_NOTE",
        delegate (NuiView _)
        {
            Select(Tab.Note);
        }
        );
        m.On(
        "ID_COMM_BASE_CLOSE",
        delegate (NuiView _)
        {
            Close();
        }
        );
        // All three buttons step through the tabs: MyTeam goes to MyFriend, MyFriend to Note, and
        // Note or Default go to MyTeam when the player has a crew, else MyFriend.
        foreach (string b in new[]
        {
            "ID_COMM_BASE_MYTEAM_BTN",
            "ID_COMM_BASE_MYFRIEND_BTN",
            "ID_COMM_BASE_NOTE_BTN"
        }
        )
        {
            m.On(
            b,
            delegate (NuiView _)
            {
                Select(Current == Tab.MyTeam ? Tab.MyFriend :
                Current == Tab.MyFriend ? Tab.Note :
                Teams.HasCrew ? Tab.MyTeam : Tab.MyFriend);
            }
            );
        }
    }

    public static void Toggle()
    {
        if (frame)
        {
            Close();
        }
        else
        {
            Open(Tab.Default);
        }
    }

    public static void Open(Tab tab = Tab.Default)
    {
        var m = UiManager.Instance;
        if (!m)
        {
            return;
        }
        // Hook runs before the frame is built, so its buttons have handlers from the first frame
        // shown.
        Hook();
        if (!frame)
        {
            frame = m.Open(Frame);
            // Runs only when the frame is newly built, not on an Open while it is already up.
            SocialUi.HideStartHidden(frame);
        }
        // m.Open may give no view, and the tab logic below needs one.
        if (!frame)
        {
            return;
        }
        if (tab != Tab.Default)
        {
            Select(tab);
        }
        else
        {
            // Mail and crew data load one after the other so both Mail.Unread and Teams.HasCrew
            // are current before the choice; e.g. two unread notes pick Note, none with a crew
            // pick MyTeam. The frame is re-checked because the window may close while loading.
            Mail.Load(
            delegate
            {
                Teams.Load(
                delegate
                {
                    if (frame)
                    {
                        Select(Mail.Unread > 0 ? Tab.Note : Teams.HasCrew ? Tab.MyTeam : Tab.MyFriend);
                    }
                }
                );
            }
            );
        }
    }

    public static void Select(Tab tab)
    {
        // Opening with the tab calls back into Select once the frame exists; if the frame cannot
        // be built, Open returns without calling Select.
        if (!frame)
        {
            Open(tab);
            return;
        }
        // Current stays unchanged while the crew list reloads; a Yes on the popup closes the whole
        // window before opening the crew center.
        if (tab == Tab.MyTeam && !Teams.HasCrew)
        {
            Teams.Load(
            delegate
            {
                if (Teams.HasCrew)
                {
                    Show(Tab.MyTeam);
                }
                else
                {
                    UiPopup.Show(
                    SocialNet.T("10425", "You don't have a Crew") + "\nOpen the Crew Center to create one?",
                    delegate (string id)
                    {
                        if (id == "ID_POPUP_YES")
                        {
                            Close();
                            Teams.OpenCenter();
                        }
                    },
                    "ID_POPUP_YES", "ID_POPUP_NO"
                    );
                }
            }
            );
            return;
        }
        Show(tab);
    }

    static void Show(Tab tab)
    {
        // Set before any page is shown. Tab.Default clears all three tab controls and shows no
        // page.
        Current = tab;
        if (tab != Tab.MyTeam)
        {
            Teams.HidePage();
        }
        if (tab != Tab.MyFriend)
        {
            Friends.Hide();
        }
        if (tab != Tab.Note)
        {
            Mail.Hide();
        }
        if (frame)
        {
            frame.Control("ID_COMM_BASE_MYTEAM").Selected = tab == Tab.MyTeam;
            frame.Control("ID_COMM_BASE_MYFRIEND").Selected = tab == Tab.MyFriend;
            frame.Control("ID_COMM_BASE_NOTE").Selected = tab == Tab.Note;
        }

        switch (tab)
        {
            case Tab.MyTeam:
                Teams.ShowPage();
            break;

            case Tab.MyFriend:
                Friends.Show();
            break;

            case Tab.Note:
                Mail.Show();
            break;
        }
    }

    public static void Close()
    {
        // Pages are hidden before the frame is closed, and Current is reset so the next Toggle
        // starts from Default.
        Teams.HidePage();
        Friends.Hide();
        Mail.Hide();
        SocialUi.Close(ref frame);
        Current = Tab.Default;
    }
}

/// <summary>
/// The crew mark: a 32x32 PNG that has to stay under a small size limit.
/// </summary>
public static class CrewMarkUpload
{
    public const int Size = 32;
    public const int MaxBytes = 4000;

    /// <summary>
    /// Hook for picking an image: return its raw bytes (or null). Without it, a fixed file
    /// in the save folder is read.
    /// </summary>
    public static Func<byte[]> ImportHook;
    /// <summary>
    /// Set by Fit: null after a successful fit, otherwise the reason for the null result.
    /// </summary>
    public static string LastError { get; private set; }

    /// <summary>Where "import picture" looks.</summary>
    public static string SaveFolder
    {
        get
        {
            return Application.persistentDataPath;
        }
    }

    public static byte[] Pick()
    {
        // A throwing hook is logged and treated as no picture.
        if (ImportHook != null)
        {
            try
            {
                return ImportHook();
            } catch (Exception e)
            {
                Debug.LogWarning("crew mark import: " + e.Message); return null;
            }
        }
        // The first file found wins, in the order png, jpg, bmp.
        foreach (string ext in new[]
        {
            "png", "jpg", "bmp"
        }
        )
        {
            string path = System.IO.Path.Combine(SaveFolder, "crewmark." + ext);
            if (System.IO.File.Exists(path))
            {
                return System.IO.File.ReadAllBytes(path);
            }
        }
        return null;
    }

    /// <summary>Check a picture and fit it to 32x32 / under the size limit.</summary>
    public static byte[] Fit(byte[] data)
    {
        LastError = null;
        if (data == null || data.Length == 0)
        {
            LastError = "No picture.";
            return null;
        }
        // A file starting with "BM" is decoded by SocialUi.Bmp; anything else, or a BMP it cannot
        // decode, falls back to LoadImage, which replaces the placeholder 2x2 size.
        Texture2D src = data.Length > 2 && data[0] == 'B' && data[1] == 'M' ? SocialUi.Bmp(data) : null;
        if (!src)
        {
            src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!src.LoadImage(data))
            {
                UnityEngine.Object.Destroy(src);
                LastError = "The picture can't be read (PNG, JPG or BMP).";
                return null;
            }
        }
        var dst = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        var px = new Color32[Size * Size];
        // Samples each pixel centre, e.g. x = 0 reads u = 0.5/32 = 0.015625, so any size is scaled
        // to 32x32; the source's aspect ratio is not kept.
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                px[y * Size + x] = src.GetPixelBilinear((x + 0.5f) / Size, (y + 0.5f) / Size);
            }
        }
        dst.SetPixels32(px);
        dst.Apply();
        byte[] png = dst.EncodeToPNG();
        UnityEngine.Object.Destroy(dst);
        UnityEngine.Object.Destroy(src);
        // Checked only after encoding; an image over the limit is refused, not compressed further.
        if (png.Length > MaxBytes)
        {
            LastError = string.Format("The mark is over {0} bytes.", MaxBytes);
            return null;
        }
        return png;
    }

    /// <summary>Choose your crew's mark and upload it.</summary>
    public static void Upload(Action<bool> done = null)
    {
        if (Teams.Mine == null || !Teams.IAmMaster)
        {
            UiPopup.Message(SocialNet.T("10383", "Crew Master only."));
            if (done != null)
            {
                done(false);
            }
            return;
        }
        byte[] raw = Pick();
        if (raw == null)
        {
            UiPopup.Message(
            "Put a 32x32 picture named crewmark.png (or .bmp / .jpg) in\n" + DriftCity.Game.CustomMarks.Folder
            );
            if (done != null)
            {
                done(false);
            }

            return;
        }
        UploadBytes(raw, done);
    }

    /// <summary>Upload a mark from raw picture bytes.</summary>
    public static void UploadBytes(byte[] raw, Action<bool> done = null)
    {
        // The crew is read once here, so the request callback stores the mark under this name even
        // if Teams.Mine changes meanwhile.
        Teams.Crew crew = Teams.Mine;
        byte[] png = Fit(raw);
        if (png == null || crew == null)
        {
            UiPopup.Message(LastError ?? "No crew.");
            if (done != null)
            {
                done(false);
            }
            return;
        }
        if (!SocialNet.Online)
        {
            // Offline, the mark is kept against the crew's name.
            try
            {
                System.IO.File.WriteAllBytes(OfflinePath(crew.Name), png);
            } catch (Exception e)
            {
                UiPopup.Message(e.Message); if (done != null)
                {
                    done(false);
                }
                return;
            }
            // Caching the texture lets For show the new mark at once without reading the file
            // back.
            Remember(crew.Name, png);
            if (done != null)
            {
                done(true);
            }
            return;
        }
        SocialNet.Request(
        "crew.markImage",
        new Dictionary<string, object>()
        {
            { "data", Convert.ToBase64String(png) }
        },
        delegate (Dictionary<string, object> r)
        {
            // A reply without ok set shows the server's error and leaves the cache as it was.
            if (!MiniJson.B(r, "ok"))
            {
                UiPopup.Message(SocialNet.Err(r));
                if (done != null)
                {
                    done(false);
                }
            }
            else
            {
                Remember(crew.Name, png);
                if (done != null)
                {
                    done(true);
                }
            }
        }
        );
    }

    /// <summary>
    /// Invalid filename characters are dropped by splitting on them and joining the pieces, e.g.
    /// "A/B" gives "crewmark_AB.png"; a null name gives "crewmark_.png".
    /// </summary>
    static string OfflinePath(string crew)
    {
        return System.IO.Path.Combine(
        SaveFolder,
        "crewmark_" + string.Concat((crew ?? "").Split(System.IO.Path.GetInvalidFileNameChars())) + ".png"
        );
    }

    static void Remember(string crew, byte[] png)
    {
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // Point filtering keeps the 32x32 pixels sharp when the mark is drawn larger.
        tex.filterMode = FilterMode.Point;
        if (tex.LoadImage(png))
        {
            // A bytes that fail to decode leave any cached entry untouched.
            cache[crew] = tex;
        }
        else
        {
            UnityEngine.Object.Destroy(tex);
        }
    }

    /// <summary>A crew's mark, fetched (and cached) if needed. Null while it's not there.</summary>
    public static Texture2D For(string crew, Action<Texture2D> fetched = null)
    {
        if (string.IsNullOrEmpty(crew))
        {
            return null;
        }
        Texture2D t;
        if (cache.TryGetValue(crew, out t))
        {
            return t;
        }
        if (!SocialNet.Online)
        {
            string p = OfflinePath(crew);
            if (System.IO.File.Exists(p))
            {
                // If the file fails to decode, Remember adds no entry, so null is returned and the
                // next call reads the file again.
                Remember(crew, System.IO.File.ReadAllBytes(p)); cache.TryGetValue(crew, out t); return t;
            }
            // A crew with no file is cached as null, so later calls skip the disk until
            // ClearCache.
            cache[crew] = null;
            return null;
        }
        cache[crew] = null; // don't ask twice while the answer is still on its way
        // Only this call's fetched callback is kept; later callers for the same crew get null from
        // the cache and no callback. A failed reply leaves the null entry, so the request is not
        // repeated until ClearCache.
        SocialNet.Request(
        "crew.markImageGet",
        new Dictionary<string, object>()
        {
            { "name", crew }
        },
        delegate (Dictionary<string, object> r)
        {
            string data = MiniJson.S(r, "data", null);
            if (!MiniJson.B(r, "ok") || string.IsNullOrEmpty(data))
            {
                return;
            }
            try
            {
                Remember(crew, Convert.FromBase64String(data));
            } catch
            {
                return;
            }
            Texture2D got;
            // fetched runs only for a texture that decoded; a bad base64 string or image ends the
            // callback silently.
            if (cache.TryGetValue(crew, out got) && got)
            {
                fetched?.Invoke(got);
            }
        }
        );
        return null;
    }

    /// <summary>Show a crew mark in an image control once it is there.</summary>
    public static void Show(NuiView v, string id, string crew)
    {
        var c = v ? v.Control(id) : null;
        if (!c)
        {
            return;
        }

        void Apply(Texture2D tex)
        {
            // c is checked again because the control may be destroyed before a fetch answers.
            if (!tex || !c)
            {
                return;
            }
            c.gameObject.SetActive(true);
            var img = c.GetComponentInChildren<RawImage>(true);
            if (img)
            {
                img.texture = tex;
                img.uvRect = new UnityEngine.Rect(0, 0, 1, 1);
                img.color = Color.white;
                img.enabled = true;
            }
        }
        // Apply runs now with the cached texture, doing nothing on null, and later as the fetch
        // callback when the mark had to be requested.
        Apply(For(crew, Apply));
    }

    /// <summary>Empty the cache.</summary>
    public static void ClearCache()
    {
        cache.Clear();
    }

    /// <summary>
    /// Keys ignore case, so "Alpha" and "alpha" share one entry; a null value means the mark was
    /// asked for and is not there.
    /// </summary>
    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
}
}
