/*
 * Keeps a second copy of the unit save folder under Unity's persistent data path and copies it
 * back when the save folder has no unit files. At startup the runner finds the save folder,
 * restores from the copy if needed, mirrors once, then attaches a hidden component that lasts
 * across scenes. That component mirrors again on a thread-pool worker at most every 30 seconds of
 * unscaled time, guarded by a busy flag, and once more on quit if no worker is running. MirrorDir
 * caches its path in a static field that Copy also reads to skip the mirror's README.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    // Mod managers (r2modman, Thunderstore, Gale) delete the whole BepInEx\plugins\<mod>
    // folder every time the mod updates, which wipes every unit ever saved. A copy of
    // SavedFiles is kept outside the mod folder and put back when SavedFiles comes up empty.
    internal static class MC_SaveGuardAddon
    {
        /// <summary>
        /// cached mirror path; stays null if building it threw, so each later call tries again
        /// </summary>
        static string mirror;

        internal static string MirrorDir()
        {
            if (mirror != null) return mirror;
            try
            {
                // the instance folder name (1.4, Vanilla_2.0) keeps two modded
                // setups from sharing one mirror
                string inst = "default";
                try
                {
                    var d = new DirectoryInfo(Paths.BepInExRootPath);
                    // the instance name is the folder that holds the BepInEx root
                    if (d.Parent != null) inst = d.Parent.Name;
                }
                catch (Exception) { }
                // swapping invalid file-name characters for underscores lets the name serve as one
                // folder
                foreach (char c in Path.GetInvalidFileNameChars()) inst = inst.Replace(c, '_');
                mirror = Path.Combine(Path.Combine(Application.persistentDataPath, "UCPP Unit Backup"), inst);
            }
            catch (Exception e) { Debug.LogWarning("UC++ : unit backup folder: " + e.Message); }
            return mirror;
        }

        // before the game builds its unit list: if SavedFiles lost its units
        // (the folder itself, or it is there but empty) put the last seen set back
        internal static void RestoreIfWiped(string saved)
        {
            try
            {
                string m = MirrorDir();
                // no mirror folder means no backup has ever succeeded, so there is nothing to
                // restore
                if (string.IsNullOrEmpty(saved) || string.IsNullOrEmpty(m) || !Directory.Exists(m)) return;
                // only unit files count; other files in SavedFiles do not block a restore
                if (Directory.Exists(saved) && Directory.GetFiles(saved, "MC_UNIT_*.mc").Length > 0) return;
                if (Directory.GetFiles(m, "MC_UNIT_*.mc").Length == 0) return;
                // onlyMissing is true here, so no file already in SavedFiles is overwritten
                int n = Copy(m, saved, true);
                Debug.LogWarning("UC++ : SavedFiles had no units (the mod folder was replaced by an update or reinstall). Put back " + n + " file(s) from " + m);
            }
            catch (Exception e) { Debug.LogWarning("UC++ : could not restore units from the backup: " + e.Message); }
        }

        internal static void Mirror(string saved)
        {
            try
            {
                string m = MirrorDir();
                // the mirror folder is created only below, so RestoreIfWiped finds no mirror until
                // a backup has run
                if (string.IsNullOrEmpty(saved) || string.IsNullOrEmpty(m) || !Directory.Exists(saved)) return;
                // an empty SavedFiles is never copied; Copy never deletes files in the target
                // either
                if (Directory.GetFiles(saved, "MC_UNIT_*.mc").Length == 0) return;
                if (!Directory.Exists(m))
                {
                    Directory.CreateDirectory(m);
                    File.WriteAllText(Path.Combine(m, "README.md"),
                        "UC++ keeps a copy of its SavedFiles here so units survive a mod update or reinstall (mod managers delete the mod folder).\n" +
                        "If SavedFiles comes up empty, UC++ copies these back on start. Nothing here is ever deleted by UC++.\n");
                }
                Copy(saved, m, false);
            }
            catch (Exception e) { Debug.LogWarning("UC++ : could not back up units: " + e.Message); }
        }

        // missing files, or (unless onlyMissing) changed ones; never an empty file
        // over a full one, never the mirror's README; returns the number of files copied
        static int Copy(string from, string to, bool onlyMissing)
        {
            int n = 0;
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(f);
                // from must equal the cached path exactly, so only the README at the mirror's top
                // level is skipped
                if (name == "README.md" && from == mirror) continue;
                string dest = Path.Combine(to, name);
                // the try around each file means a locked or unreadable file is logged and skipped
                // while the rest still copy
                try
                {
                    if (File.Exists(dest))
                    {
                        if (onlyMissing) continue;
                        var s = new FileInfo(f);
                        var d = new FileInfo(dest);
                        // same size and not newer: nothing changed
                        if (s.Length == d.Length && s.LastWriteTimeUtc <= d.LastWriteTimeUtc) continue;
                        // a zero-length source never replaces a non-empty copy, even when it is
                        // newer
                        if (s.Length == 0 && d.Length > 0) continue;
                    }
                    File.Copy(f, dest, true);
                    n++;
                }
                catch (Exception e) { Debug.LogWarning("UC++ : unit backup, " + name + ": " + e.Message); }
            }
            // subfolders are copied in the same mode and their counts added to the total
            foreach (string d in Directory.GetDirectories(from))
                n += Copy(d, Path.Combine(to, Path.GetFileName(d)), onlyMissing);
            return n;
        }
    }

    internal class MC_SaveGuardAddonRunner : MonoBehaviour
    {
        string saved;
        float next;
        /// <summary>
        /// volatile because the worker thread clears it while Update reads it on the main thread
        /// </summary>
        volatile bool busy;

        internal static void Start()
        {
            try
            {
                string saved = null;
                try { saved = MCInit._instance?.Path_SaveFiles; } catch (Exception) { }
                // falls back to a SavedFiles folder beside the assembly that holds MCInit when the
                // instance or its path is unavailable
                if (string.IsNullOrEmpty(saved))
                    saved = Path.Combine(Path.GetDirectoryName(typeof(MCInit).Assembly.Location), "SavedFiles");
                MC_SaveGuardAddon.MirrorDir();
                // restore runs before the first Mirror, which would skip an empty SavedFiles
                // anyway
                MC_SaveGuardAddon.RestoreIfWiped(saved);
                MC_SaveGuardAddon.Mirror(saved);
                var go = new GameObject("UCPP_UnitBackup");
                DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                var r = go.AddComponent<MC_SaveGuardAddonRunner>();
                r.saved = saved;
            }
            catch (Exception e) { Debug.LogWarning("UC++ : unit backup start: " + e.Message); }
        }

        void Update()
        {
            if (Time.unscaledTime < next || busy) return;
            // next starts at 0, so the first Update mirrors at once; a pass at 12s sets next to 42
            next = Time.unscaledTime + 30f;
            busy = true;
            // copied to a local so the queued worker uses the value read at queue time
            string dir = saved;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { MC_SaveGuardAddon.Mirror(dir); }
                finally { busy = false; }
            });
        }

        void OnApplicationQuit()
        {
            // skipped while a worker is still copying, so two copies never write the same files at
            // once
            if (!busy) MC_SaveGuardAddon.Mirror(saved);
        }
    }
}
