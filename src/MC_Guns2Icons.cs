/*
 * Draws a 128-pixel icon for each weapon prefab in the database that has an MC_GunModel below it,
 * and sets the icon as the SpriteIcon of that prefab's WeaponItem entity. MakeAll starts Run once
 * as a coroutine on MC_KitRunner.Instance. Run gathers the guns first, then renders one per frame.
 * Render builds the model at a far point, frames it with an orthographic camera, reads the shot
 * back into a sprite, and destroys what it built except that texture and sprite.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace GarneNo
{
    /// <summary>
    /// Icons for the weapons of UC++ Addons.
    ///
    /// Every addon gun's model is built off to the side of the world, lit, shot
    /// with a camera into a picture, and that picture goes into the
    /// `SpriteIcon` of the gun's entity — only on ours, none other is touched.
    /// </summary>
    public static class MC_Guns2Icons
    {
        private const int Size = 128;
        private static readonly Vector3 Stage = new Vector3(6200, -6200, 6200);
        /// <summary>
        /// Set before the coroutine starts and never cleared, so any later call does nothing, even
        /// after a failed run.
        /// </summary>
        private static bool done;

        public static void MakeAll()
        {
            if (done || MC_KitRunner.Instance == null) return;
            done = true;
            MC_KitRunner.Instance.StartCoroutine(Run());
        }

        private static IEnumerator Run()
        {
            yield return null;
            List<GameObject> guns = new List<GameObject>();
            // A failure while scanning ends the scan, but guns gathered so far still get icons.
            try
            {
                foreach (GameObject w in GarneNo.Database.MC_DatabaseMaster._instance.db.WeaponList)
                {
                    if (w != null && w.GetComponentInChildren<MC_GunModel>(true) != null) guns.Add(w);
                }
            }
            catch (System.Exception e) { Debug.LogWarning("UC++ : gun icons: " + e.Message); }

            int made = 0;
            foreach (GameObject pref in guns)
            {
                try
                {
                    MC_GunModel gm = pref.GetComponentInChildren<MC_GunModel>(true);
                    var wi = pref.GetComponent<Landfall.TABS.WeaponItem>();
                    if (gm != null && wi != null && wi.Entity != null)
                    {
                        Sprite sp = Render(gm);
                        if (sp != null) { wi.Entity.SpriteIcon = sp; made++; }
                    }
                }
                catch (System.Exception e) { Debug.LogWarning("UC++ : gun icon for " + pref.name + ": " + e.Message); }
                // Yields after every prefab, rendered or skipped, so at most one icon is drawn per
                // frame.
                yield return null;
            }
            if (made > 0) MC_Log.Info("UC++ : drew icons for " + made + " gun(s)");
        }

        private static Sprite Render(MC_GunModel gm)
        {
            GameObject holder = new GameObject("MC_GunIconStage");
            holder.transform.position = Stage;
            GameObject pivot = new GameObject("model");
            pivot.transform.SetParent(holder.transform, false);
            // Turned side-on to face the camera.
            pivot.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // The tint's x, y and z become red, green and blue with alpha 1. The three out results
            // are discarded.
            MC_Guns2Mesh.Build(gm.ModelName, pivot.transform, new Color(gm.tint.x, gm.tint.y, gm.tint.z), gm.GlowOverride,
                out _, out _, out _);

            // Frame it: an orthographic camera sized to the model.
            Bounds b = new Bounds(Stage, Vector3.zero);
            // If no renderer exists, the bounds stay a zero-size box at Stage, and the 0.1 floor
            // below sets the camera size.
            bool first = false;
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>())
            {
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }

            GameObject camGo = new GameObject("MC_GunIconCam");
            Camera cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            // Half-height is the larger half-extent plus 12%: extents of 0.5 by 0.2 give 0.56. The
            // square target keeps the width the same.
            cam.orthographicSize = Mathf.Max(0.1f, Mathf.Max(b.extents.x, b.extents.y) * 1.12f);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 10f;
            // The camera sits four units back along negative Z, looking along positive Z. With
            // near 0.05 and far 10, it sees from 3.95 units in front of the centre to 6 units
            // beyond it.
            camGo.transform.position = b.center - Vector3.forward * 4f;
            camGo.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);

            GameObject lightGo = new GameObject("MC_GunIconLight");
            Light l = lightGo.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 1.1f;
            lightGo.transform.rotation = Quaternion.Euler(35f, 25f, 0f);

            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
            Sprite result = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from the active render texture, so this has to come after
                // Render and before the read.
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();
                // The texture and sprite outlive this method because the entity keeps using them.
                // This flag hides them and keeps them unsaved.
                tex.hideFlags = HideFlags.HideAndDontSave;
                result = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                result.hideFlags = HideFlags.HideAndDontSave;
            }
            finally
            {
                // Runs even if a step above throws. The exception still reaches Run's catch, after
                // the active texture is restored and the stage, camera and light are destroyed.
                RenderTexture.active = prev;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Object.DestroyImmediate(camGo);
                Object.DestroyImmediate(lightGo);
                Object.DestroyImmediate(holder);
            }
            return result;
        }
    }
}
