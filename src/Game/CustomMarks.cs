/*
 * Turns a picture the player picks into a small base64 PNG, stores it on the current profile, and
 * keeps decoded textures of every driver's mark for painting onto cars. Convert and ConvertBytes
 * check and shrink the image through Fit, and Import hands the result to Set. Set and Clear change
 * the profile inside Progress.Op, and on success update the cache and call Refresh. Marks of other
 * drivers come from Get over the online session and are decoded by Remember into case-insensitive
 * dictionaries keyed by driver name. Resolve reads them back without fetching, and Own serves the
 * local driver from the cache, the profile or a disk copy.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Text.RegularExpressions;

using DriftCity.Net;

using UnityEngine;



namespace DriftCity.Game

{

    // Your own PNG on the roof of your car, shown to the others in the session.

    //

    // It travels from your computer, through the server and to the others, so

    // the files are capped very low: you chose a file of up to 4 MB, what is

    // sent is a PNG of at most 128 by 128 pixels and 32 KB.

    public static class CustomMarks

    {

        /// <summary>
        /// Largest side tried first in ConvertBytes, whose fallbacks are 96, 64 and 48.
        /// </summary>
        public const int Size = 128;

        public const int MaxPngBytes = 32 * 1024;

        /// <summary>
        /// Checked against the file length before any bytes are read, in both PickFileBytes and
        /// Convert.
        /// </summary>
        public const long MaxFileBytes = 4L * 1024 * 1024;

        /// <summary>
        /// Checked on the decoded width and height, before any resizing.
        /// </summary>
        public const int MaxSourcePixels = 4096;



        /// <summary>
        /// Read fresh on every use and may be null, so each entry point that needs a driver tests
        /// it first.
        /// </summary>
        private static PlayerProfile P { get { return PlayerProfile.Current; } }



        /// <summary>
        /// Raised by Refresh after a successful Set or Clear; a handler's exception is logged
        /// rather than passed on.
        /// </summary>
        public static event Action Changed;



        // ---- the picture ------------------------------------------------



        // Picks a picture already waiting in the folder for the crew mark

        // upload. Null when there is nothing in it or it is too big.

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]

        static void HookCrewMark()

        {

            // Runs once after the first scene loads, so the crew upload can import files without
            // knowing this class.
            DriftCity.Social.CrewMarkUpload.ImportHook = PickFileBytes;

        }



        public static byte[] PickFileBytes()

        {

            // Any IO failure gives null, the same answer as an empty folder.
            try

            {

                var files = FolderImages();

                // a picture called crewmark wins; otherwise the newest one

                string chosen = files.Find(f => Path.GetFileNameWithoutExtension(f)

                    .Equals("crewmark", StringComparison.OrdinalIgnoreCase))

                    ?? (files.Count > 0 ? files[0] : null);

                // files[0] is the newest picture because FolderImages sorts newest first; a chosen
                // file over 4 MB gives null rather than falling back to another one.
                if (chosen == null || new FileInfo(chosen).Length > MaxFileBytes) return null;

                return File.ReadAllBytes(chosen);

            }

            catch (Exception) { return null; }

        }



        // the folder the pictures are picked from, beside the other saves.

        public static string Folder
        {
            get
            {
                // The directory is created on every read; if that fails, the path is still
                // returned and the callers' own try blocks handle the missing folder.
                string d = Path.Combine(PlayerProfile.SaveDirOverride ?? Application.persistentDataPath, "Stickers");
                try { Directory.CreateDirectory(d); } catch (Exception) { }
                return d;
            }
        }



        /// <summary>
        /// Returns PNG and JPG paths with case-insensitive extensions, newest first; an error
        /// leaves the list empty.
        /// </summary>
        public static List<string> FolderImages()

        {

            var list = new List<string>();

            try

            {

                foreach (var f in Directory.GetFiles(Folder))

                {

                    string x = Path.GetExtension(f).ToLowerInvariant();

                    if (x == ".png" || x == ".jpg" || x == ".jpeg") list.Add(f);

                }

                // Comparing b to a makes the order descending by last write time.
                list.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));

            }

            catch (Exception) { }

            return list;

        }



        // File path -> base64 PNG of at most MaxPngBytes. The returned string is

        // what is stored and sent.

        public static string Convert(string path, out string error)

        {

            error = null;

            if (string.IsNullOrWhiteSpace(path)) { error = "Choose an image file."; return null; }

            // Strips surrounding spaces and double quotes, as left by a pasted path such as
            // "C:\pics\me.png" in quotes.
            path = path.Trim().Trim('"');

            string ext = Path.GetExtension(path).ToLowerInvariant();

            // The extension is checked before the disk is touched.
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")

            { error = "The mark must be a PNG or JPG image."; return null; }

            byte[] src;

            try

            {

                var fi = new FileInfo(path);

                if (!fi.Exists) { error = "That file does not exist."; return null; }

                if (fi.Length > MaxFileBytes)

                { error = "The image file is too large (at most 4 MB)."; return null; }

                src = File.ReadAllBytes(path);

            }

            catch (Exception e) { error = "The image could not be read: " + e.Message; return null; }

            return ConvertBytes(src, out error);

        }



        /// <summary>
        /// Decodes the bytes, rejects oversized sources, then shrinks until the PNG fits; the error
        /// text is set on every null return.
        /// </summary>
        public static string ConvertBytes(byte[] bytes, out string error)

        {

            error = null;

            // The 2 by 2 size is replaced by LoadImage; the finally block destroys this texture on
            // every path.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            try

            {

                if (bytes == null || !ImageConversion.LoadImage(tex, bytes))

                { error = "The image could not be read."; return null; }

                // refused on its original size, not on what it will be resized to

                if (tex.width > MaxSourcePixels || tex.height > MaxSourcePixels)

                { error = "The image is too large (at most 4096 x 4096 pixels)."; return null; }

                // The first size whose PNG is within 32 KB wins: if the 128 version encodes to 40
                // KB and the 96 version to 25 KB, the 96 version is returned.
                foreach (int size in new[] { Size, 96, 64, 48 })

                {

                    byte[] png = ImageConversion.EncodeToPNG(Fit(tex, size));

                    if (png.Length <= MaxPngBytes)

                        return System.Convert.ToBase64String(png);

                }

                error = "The image has too much detail to fit 32 KB.";

                return null;

            }

            finally { UnityEngine.Object.Destroy(tex); }

        }



        // fitted inside a square, padded transparent and resampled; alpha preserved

        static Texture2D Fit(Texture2D src, int size)

        {

            // Example: a 256 by 128 source at size 128 gives k = 0.5, w = 128, h = 64, ox = 0, oy
            // = 32, so rows 32 to 95 hold the image and the rest stay transparent.
            Texture2D dst = new Texture2D(size, size, TextureFormat.RGBA32, false);

            var pix = new Color32[size * size];

            float k = Mathf.Min((float)size / src.width, (float)size / src.height); // fit inside, keep whole image

            float w = src.width * k, h = src.height * k;

            float ox = (size - w) * 0.5f, oy = (size - h) * 0.5f;

            for (int y = 0; y < size; y++)

            for (int x = 0; x < size; x++)

            {

                // Samples at pixel centres and maps them into the image's 0 to 1 range; anything
                // outside it is padding.
                float u = (x + 0.5f - ox) / w, v = (y + 0.5f - oy) / h;

                pix[y * size + x] = (u < 0 || u > 1 || v < 0 || v > 1)

                    ? new Color32(0, 0, 0, 0)

                    : (Color32)src.GetPixelBilinear(u, v);

            }

            dst.SetPixels32(pix);

            // Uploads the pixels without generating mipmaps.
            dst.Apply(false);

            return dst;

        }



        public static void Import(string path, Action<bool, string> done = null)

        {

            string b64 = Convert(path, out string err);

            // A failed conversion reports Convert's message and never reaches Set.
            if (b64 == null) { done?.Invoke(false, err); return; }

            Set(b64, done);

        }



        // ---- setting / clearing -----------------------------------------



        public static void Set(string b64, Action<bool, string> done = null)

        {

            if (P == null) { done?.Invoke(false, "No driver."); return; }

            // The third delegate changes the profile and the fourth handles the result; done is
            // called only from the result handler once the operation has run.
            Progress.Op("mark.set", new Dictionary<string, object> { ["png"] = b64 }, () =>

            {

                // Rejects an empty string or one over this length before the profile is changed.
                if (string.IsNullOrEmpty(b64) || b64.Length > 43696)

                    return new Progress.Result { Error = "The image is too large (at most 32 KB)." };

                P.CustomMark = b64;

                // The version counter rises on every set or clear; Own looks for a disk copy only
                // when it is above zero.
                P.CustomMarkVer++;

                return new Progress.Result { Ok = true };

            }, r =>

            {

                // Remember replaces the cached texture with the new one and, for an online driver,
                // writes the disk copy before the car is repainted.
                if (r.Ok) { Remember(P.Name, b64); Refresh(); }

                done?.Invoke(r.Ok, r.Error);

            });

        }



        public static void Clear(Action<bool> done = null)

        {

            if (P == null) { done?.Invoke(false); return; }

            Progress.Op("mark.clear", new Dictionary<string, object>(), () =>

            {

                // An empty string marks "no mark", which Own treats the same as null.
                P.CustomMark = "";

                P.CustomMarkVer++;

                return new Progress.Result { Ok = true };

            }, r =>

            {

                // The local cache and the disk copy that Own reads back are dropped only after the
                // server confirms the clear.
                if (r.Ok) { Forget(P.Name); try { File.Delete(OwnFile(P.Name)); } catch (Exception) { } Refresh(); }

                done?.Invoke(r.Ok);

            });

        }



        static void Refresh()

        {

            // GameFlow may not exist yet, so the repaint is skipped when it is null.
            var g = GameFlow.Instance;

            g?.RepaintCar();

            try { Changed?.Invoke(); } catch (Exception e) { Debug.LogException(e); }

        }



        // ---- the cache of received marks --------------------------------



        static readonly Dictionary<string, Texture2D> cache =

            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Real-time seconds of the last fetch per name; Get serves a cached texture only within 60
        /// seconds of it.
        /// </summary>
        static readonly Dictionary<string, float> fetchedAt =

            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Callbacks per name while a request is in flight, so simultaneous Gets for one driver
        /// share a single request.
        /// </summary>
        static readonly Dictionary<string, List<Action<Texture2D>>> waiting =

            new Dictionary<string, List<Action<Texture2D>>>(StringComparer.OrdinalIgnoreCase);



        /// <summary>
        /// Forget runs first so the previous texture is destroyed even when the new data is empty
        /// or unreadable.
        /// </summary>
        static Texture2D Remember(string name, string b64)

        {

            if (string.IsNullOrEmpty(name)) return null;

            Forget(name);

            if (string.IsNullOrEmpty(b64)) return null;

            Texture2D tex = null;

            try

            {

                byte[] raw = System.Convert.FromBase64String(b64);

                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "custom mark " + name };

                // Clamp keeps the transparent border from wrapping onto the opposite edge when
                // sampled.
                tex.wrapMode = TextureWrapMode.Clamp;

                if (!ImageConversion.LoadImage(tex, raw))

                { UnityEngine.Object.Destroy(tex); return null; }

                // your own copy on disk, so the roof is right offline too. Written

                // only for your own driver name, into your own folder.

                if (P != null && string.Equals(name, P.Name, StringComparison.OrdinalIgnoreCase) && P.OnlineDriver)

                {

                    // Overwrites the driver's copy on each successful decode, so the file follows
                    // the latest mark.
                    File.WriteAllBytes(OwnFile(name), raw);

                }

            }

            catch (Exception e) { Debug.LogWarning("custom mark: " + e.Message); }

            // The Unity object test is false for a null or destroyed texture, which is then not
            // cached.
            if (tex) cache[name] = tex;

            fetchedAt[name] = Time.realtimeSinceStartup;

            return tex;

        }



        static void Forget(string name)

        {

            // The texture is destroyed before removal, so a replaced mark frees its memory.
            if (cache.TryGetValue(name, out Texture2D t) && t) UnityEngine.Object.Destroy(t);

            cache.Remove(name);

            fetchedAt.Remove(name);

        }



        static string OwnFile(string name)

        {

            // Characters outside letters, digits, underscore and hyphen become underscores: "Ace
            // Driver!" gives ".mine_Ace_Driver_.png", and a null name gives ".mine_driver.png".
            return Path.Combine(Folder, ".mine_" + Regex.Replace(name ?? "driver", "[^A-Za-z0-9_-]", "_") + ".png");

        }



        // the decal for "you as you are right now".

        public static Texture2D Own()

        {

            // Order: cached texture, then the profile's base64, then the disk copy; null if none
            // of them exists.
            var p = P;

            if (p == null) return null;

            if (cache.TryGetValue(p.Name, out Texture2D t) && t) return t;

            if (!string.IsNullOrEmpty(p.CustomMark)) return Remember(p.Name, p.CustomMark);

            // offline the cache is empty, but the copy this driver had when they

            // were last online is on disk.

            if (p.OnlineDriver && p.CustomMarkVer > 0)

            {

                try

                {

                    string f = OwnFile(p.Name);

                    if (File.Exists(f))

                        return Remember(p.Name, System.Convert.ToBase64String(File.ReadAllBytes(f)));

                }

                catch (Exception) { }

            }

            return null;

        }



        // Fetch someone's mark. done(null) when they have none.

        public static void Get(string name, Action<Texture2D> done)

        {

            // Order: own name goes to Own, a cached texture under 60 seconds old is returned,
            // offline gives null, a pending request is joined, otherwise a new request is sent.
            if (string.IsNullOrWhiteSpace(name)) { done?.Invoke(null); return; }

            if (P != null && string.Equals(name, P.Name, StringComparison.OrdinalIgnoreCase))

            { done?.Invoke(Own()); return; }

            if (cache.TryGetValue(name, out Texture2D have) && have

                && fetchedAt.TryGetValue(name, out float at) && Time.realtimeSinceStartup - at < 60f)

            { done?.Invoke(have); return; }

            if (!OnlineSession.Active) { done?.Invoke(null); return; }

            if (waiting.TryGetValue(name, out var list))

            { list.Add(done); return; }

            waiting[name] = new List<Action<Texture2D>> { done };

            OnlineSession.Instance.Net.Request("mark.get",

                new Dictionary<string, object> { ["name"] = name },

                r =>

                {

                    Texture2D tex = null;

                    // A null reply or one without ok gives every waiting callback null.
                    if (r != null && MiniJson.B(r, "ok"))

                        tex = Remember(name, MiniJson.S(r, "png", ""));

                    else

                        fetchedAt[name] = Time.realtimeSinceStartup;

                    if (waiting.TryGetValue(name, out var cbs))

                    {

                        // The entry is removed before the callbacks run, so a callback that calls
                        // Get again sends a new request instead of joining a finished one.
                        waiting.Remove(name);

                        foreach (var cb in cbs)

                            try { cb?.Invoke(tex); } catch (Exception e) { Debug.LogException(e); }

                    }

                });

        }



        public static void Attach(GameObject car, VehicleInfo v, OwnedCar look, string driver)

        {

            if (!car || v == null || string.IsNullOrEmpty(driver)) return;

            Get(driver, tex =>

            {

                // The car is tested again because it may have been destroyed while the fetch was
                // pending.
                if (tex && car)

                    CarPaint.Apply(car, v, look, null, driver);

            });

        }



        public static string Key(string driver) { return "custommark:" + driver; }



        public static Texture2D Resolve(string key)

        {

            // Resolve never fetches: it answers from Own or the cache, and gives null for any
            // other key.
            if (key == null || !key.StartsWith("custommark:")) return null;

            string name = key.Substring("custommark:".Length);

            if (P != null && string.Equals(name, P.Name, StringComparison.OrdinalIgnoreCase))

                return Own();

            return cache.TryGetValue(name, out Texture2D t) ? t : null;

        }



        // drops every received mark, so the next Get fetches it again.

        public static void ResetCache()

        {

            foreach (var t in cache.Values)

                if (t) UnityEngine.Object.Destroy(t);

            cache.Clear();

            fetchedAt.Clear();

            // Callbacks still queued are dropped; a reply that arrives later is still decoded into
            // the cache, but no callback runs.
            waiting.Clear();

        }

    }

}
