/*
 * Gives each anime weapon an inventory icon by rendering its own model offscreen. MakeAll starts
 * the Run coroutine on MC_KitRunner at most once. Run collects weapon prefabs that contain an
 * MC_MeleeModel and renders one per frame, storing each sprite on the weapon's Entity. Render
 * builds a temporary stage with the model, a camera framed to the model's bounds and a light. It
 * draws them into a temporary RenderTexture, copies the pixels into a sprite, then destroys
 * everything it created.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using GarneNo.Database;

namespace GarneNo
{
    // Gives every anime weapon an inventory icon, rendered straight from the
    // weapon's own model in a small offscreen 3D stage.
    public static class MC_WeaponIcons
    {
        // Icons render at 128px.
        private const int Size = 128;
        /// <summary>
        /// The temporary model is built at this fixed world point, and the camera is placed from
        /// the model's bounds here, so only objects within its short clip range show up in the
        /// icon.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(6000f, -6000f, 6000f);

        public static void MakeAll()
        {
            // If MC_KitRunner.Instance is null, done stays false and a later call can try again.
            // Once set, further calls return even while the first run is still going.
            if (done || MC_KitRunner.Instance == null) return;
            done = true;
            MC_KitRunner.Instance.StartCoroutine(Run());
        }
        private static bool done = false;

        private static IEnumerator Run()
        {
            yield return null;
            List<GameObject> anime = new List<GameObject>();
            // If scanning the database throws, the prefabs found so far are still rendered.
            try
            {
                foreach (GameObject gameObject in MC_DatabaseMaster._instance.db.WeaponList)
                    if (gameObject != null && gameObject.GetComponentInChildren<MC_MeleeModel>(true) != null)
                        anime.Add(gameObject);
            }
            catch (System.Exception e) { Debug.LogWarning("UC++ : weapon icons: " + e.Message); }

            int made = 0;
            foreach (GameObject prefab in anime)
            {
                // A failure on one weapon is logged and the loop moves on to the next.
                try
                {
                    MC_MeleeModel melee = prefab.GetComponentInChildren<MC_MeleeModel>(true);
                    WeaponItem item = prefab.GetComponent<WeaponItem>();
                    // Only a prefab with both a model and a WeaponItem that has an Entity gets an
                    // icon and is counted.
                    if (melee != null && item != null && item.Entity != null)
                    {
                        Sprite icon = Render(melee);
                        if (icon != null) { item.Entity.SpriteIcon = icon; made++; }
                    }
                }
                catch (System.Exception e) { Debug.LogWarning("UC++ : weapon icon for " + prefab.name + ": " + e.Message); }
                yield return null; // one weapon per frame
            }
            if (made > 0) MC_Log.Info("UC++ : drew icons for " + made + " anime weapon(s)");
        }

        private static Sprite Render(MC_MeleeModel mm)
        {
            // The model index is clamped into the Names range, so -1 picks the first name and an
            // index past the end picks the last.
            string kind = MC_MeleeModel.Names[Mathf.Clamp(mm.model, 0, MC_MeleeModel.Names.Length - 1)];
            Color color = new Color(mm.colour.x, mm.colour.y, mm.colour.z);
            Color color2 = new Color(mm.colour2.x, mm.colour2.y, mm.colour2.z);

            GameObject stage = new GameObject("MC_WeaponIconStage");
            stage.transform.position = Stage;
            GameObject holder = new GameObject("model");
            holder.transform.SetParent(stage.transform, false);
            // Lay the model diagonally across the card.
            holder.transform.localRotation = Quaternion.Euler(0f, 90f, -45f);

            if (kind == "Fists") // the model would be empty; render the fist
            {
                GameObject f = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed right away so the temporary sphere has no physics
                // presence.
                Object.DestroyImmediate(f.GetComponent<Collider>());
                f.transform.SetParent(holder.transform, false);
                f.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                f.transform.localScale = Vector3.one * 0.55f;
                f.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(color, false);
            }
            else
            {
                MC_ModelKit.Build(kind, holder.transform, color, color2);
            }

            // Frame the model from its own bounds so odd shapes still fill the card.
            Bounds b = new Bounds(Stage, Vector3.zero);
            // The first renderer's bounds replace the zero-size starting box, so the Stage point
            // itself is not pulled into the frame. With no renderers, b stays empty at Stage.
            bool any = false;
            foreach (Renderer r in stage.GetComponentsInChildren<Renderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }

            GameObject camObj = new GameObject("MC_WeaponIconCam");
            Camera cam = camObj.AddComponent<Camera>();
            // Disabled, so it draws only on the explicit Render call below.
            cam.enabled = false;
            cam.orthographic = true;
            // Orthographic size is half the view height. Extents of 0.8 by 0.5 give 0.88, a 10%
            // margin. The 0.1 floor avoids a zero-size view for an empty model.
            cam.orthographicSize = Mathf.Max(0.1f, Mathf.Max(b.extents.x, b.extents.y) * 1.1f);
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A transparent background leaves alpha zero around the model.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 10f;
            // The camera sits 4 units in front of the bounds centre and looks along +Z, so with a
            // far plane of 10 it sees about 6 units past the centre.
            camObj.transform.position = b.center - Vector3.forward * 4f;
            camObj.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);

            GameObject lightObj = new GameObject("MC_WeaponIconLight");
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            lightObj.transform.rotation = Quaternion.Euler(35f, 25f, 0f);

            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
            Sprite icon = null;
            // The active texture is saved so the finally block can restore it.
            RenderTexture previous = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                // ReadPixels copies from RenderTexture.active, which is why rt is made active
                // first.
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();
                tex.hideFlags = HideFlags.HideAndDontSave;
                icon = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                icon.hideFlags = HideFlags.HideAndDontSave;
            }
            finally
            {
                // Cleanup runs even when rendering throws. In that case icon stays null and Run
                // skips the weapon.
                RenderTexture.active = previous;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Object.DestroyImmediate(camObj);
                Object.DestroyImmediate(lightObj);
                Object.DestroyImmediate(stage);
            }
            return icon;
        }
    }
}
