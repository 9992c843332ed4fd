/*
 * Builds a detached, physics-driven copy of part of a unit's model, and decides whether an effect
 * holds still during a time stop. Fly measures the usable renderers into one bounds box and
 * creates a host object at its centre. It clones each plain mesh under the host, and each skinned
 * mesh through Skin with one shared bone-copy dictionary. It then adds a clamped box collider and
 * a spinning rigidbody, and schedules the host's destruction. MC_FxFreeze tags effects with the
 * current kit owner, and ShouldFreeze checks, in order, that owner's frozen state, then the
 * followed unit's, then the effect's distance to each active stop.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    internal static class MC_FrozenPieceAddon
    {
        // A frozen piece: model cut away at cutAt, flung with the blast.
        // owner: the piece does not collide with that unit. keep: keeps bones reaching past cutAt, so the piece keeps its
        // limbs. block: the paint the meshes carry, copied across (see CopyBlock).
        internal static GameObject Fly(string name, IList<Renderer> renderers, Func<Transform, bool> keep, Vector3 cutAt, Vector3 vel, float mass, float life, Unit owner, MaterialPropertyBlock block)
        {
            // Callers get null here, and also when no renderer passes Usable or when no piece gets
            // built.
            if (renderers == null || renderers.Count == 0) return null;
            // Scale factor from the owner's x scale, floored at 0.3, or 1 without an owner; an
            // owner at scale 0.1 gives 0.3. It sizes the padding and the collider cap below.
            float sc = Mathf.Max(0.3f, owner != null ? owner.transform.localScale.x : 1f);

            // Grow replaces this default box with the first real bounds, so the default zero box
            // is never folded in.
            Bounds area = new Bounds();
            bool any = false;
            foreach (Renderer r in renderers)
            {
                if (!Usable(r)) continue;
                // A skinned mesh with a keep filter adds only its kept bones, as zero-size points,
                // so the box covers the kept part rather than the whole body.
                if (keep == null || !(r is SkinnedMeshRenderer)) Grow(ref area, ref any, r.bounds);
                else
                {
                    foreach (Transform b in ((SkinnedMeshRenderer)r).bones)
                        if (b != null && keep(b)) Grow(ref area, ref any, new Bounds(b.position, Vector3.zero));
                }
            }
            if (!any) return null;
            // With a cut, the box also reaches the cut point and grows by 0.25*sc in each
            // dimension; at sc 1 a 0.5-wide box becomes 0.75.
            if (keep != null) { area.Encapsulate(cutAt); area.Expand(0.25f * sc); }

            GameObject host = new GameObject(name);
            // The host sits at the box centre, so a box collider centred on the host lines up with
            // the measured area.
            host.transform.position = area.center;

            // Shared by every skinned renderer, so a bone used by several meshes maps to one copy
            // and those meshes bend together.
            var copies = new Dictionary<Transform, Transform>();
            int pieces = 0;
            foreach (Renderer r in renderers)
            {
                if (!Usable(r)) continue;
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                if (sk != null)
                {
                    if (Skin(host.transform, sk, keep, cutAt, copies, block)) pieces++;
                    continue;
                }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject o = new GameObject("part");
                o.transform.SetParent(host.transform, false);
                o.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                // The new host has unit scale, so the source's world scale used as local scale
                // reproduces its world size.
                o.transform.localScale = r.transform.lossyScale;
                o.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer mr = o.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                CopyBlock(r, mr, block);
                pieces++;
            }
            // No part was built, so the empty host is removed rather than launched.
            if (pieces == 0) { UnityEngine.Object.Destroy(host); return null; }

            BoxCollider col = host.AddComponent<BoxCollider>();
            // Each axis is kept between 0.08 and 2*sc; at sc 1 an area of 3 x 0.02 x 1 gives a
            // collider of 2 x 0.08 x 1.
            col.size = Vector3.Min(Vector3.Max(area.size, Vector3.one * 0.08f), Vector3.one * 2f * sc);
            Rigidbody body = host.AddComponent<Rigidbody>();
            body.mass = mass;
            body.drag = 1.2f;
            body.velocity = vel;
            // A random spin whose size is at most 8 radians per second, since insideUnitSphere
            // stays within length 1.
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
            IgnoreOwner(col, owner);
            UnityEngine.Object.Destroy(host, life);
            return host;
        }

        // Rebuilt over copies of the unit's own rig, so the limb keeps its bend at the joint. Bones past the cut are
        // shrunk to a point at the cut. Copied bones live under the host, so they go with it.
        private static bool Skin(Transform root, SkinnedMeshRenderer sk, Func<Transform, bool> keep, Vector3 cutAt, Dictionary<Transform, Transform> copies, MaterialPropertyBlock block)
        {
            Transform[] originals = sk.bones;
            if (sk.sharedMesh == null || originals == null || originals.Length == 0) return false;
            // Same length and order as the source bones, so the mesh's bone indices still point at
            // matching copies.
            Transform[] bones = new Transform[originals.Length];
            Transform root2 = null;
            for (int i = 0; i < originals.Length; i++)
            {
                Transform orig = originals[i];
                if (orig == null)
                {
                    // A missing bone gets a tiny pad at the cut, which keeps its index valid and
                    // collapses any vertices weighted to it.
                    Transform pad = new GameObject("b").transform;
                    pad.SetParent(root, false);
                    pad.position = cutAt;
                    pad.localScale = Vector3.one * 0.001f;
                    bones[i] = pad;
                    continue;
                }
                Transform copy;
                // Reuses a copy made for an earlier skinned mesh instead of creating a second one.
                if (!copies.TryGetValue(orig, out copy))
                {
                    copy = new GameObject("b").transform;
                    copy.SetParent(root, false);
                    if (keep == null || keep(orig)) { copy.SetPositionAndRotation(orig.position, orig.rotation); copy.localScale = orig.lossyScale; }
                    else { copy.SetPositionAndRotation(cutAt, orig.rotation); copy.localScale = Vector3.one * 0.001f; }
                    copies[orig] = copy;
                }
                bones[i] = copy;
                if (orig == sk.rootBone) root2 = copy;
            }
            GameObject o = new GameObject("skin");
            o.transform.SetParent(root, false);
            o.transform.SetPositionAndRotation(sk.transform.position, sk.transform.rotation);
            SkinnedMeshRenderer sm = o.AddComponent<SkinnedMeshRenderer>();
            sm.sharedMesh = sk.sharedMesh;
            sm.bones = bones;
            // Falls back to the first bone copy when the source root bone is not among the bones.
            sm.rootBone = root2 ?? bones[0];
            // Makes the renderer recompute its bounds from the moved bone copies instead of
            // culling by the mesh's stored bounds.
            sm.updateWhenOffscreen = true;
            sm.sharedMaterials = sk.sharedMaterials;
            CopyBlock(sk, sm, block);
            return true;
        }

        private static bool Usable(Renderer r)
        {
            return r != null && r.enabled && r.gameObject.activeInHierarchy
                && (r is SkinnedMeshRenderer || r is MeshRenderer)
                && !r.name.StartsWith("MC_");
        }

        // The pieces are rebuilt from the character, so they lose its paint: copy the block across.
        private static void CopyBlock(Renderer from, Renderer to, MaterialPropertyBlock block)
        {
            // The given block serves as scratch: the source's values are read into it and then set
            // on the copy. A source without a block leaves the copy unpainted.
            if (block != null && from.HasPropertyBlock()) { from.GetPropertyBlock(block); to.SetPropertyBlock(block); }
        }

        private static void Grow(ref Bounds area, ref bool started, Bounds b)
        {
            if (!started) { area = b; started = true; return; }
            area.Encapsulate(b);
        }

        internal static void IgnoreOwner(Collider c, Unit owner)
        {
            // Any error while gathering or ignoring colliders is swallowed, so a failure here
            // never stops the piece from being built.
            if (c == null || owner == null) return;
            try
            {
                Collider[] cs = owner.GetComponentsInChildren<Collider>();
                // Ignores every collider under the owner except this collider itself.
                foreach (Collider other in cs)
                    if (other != null && other != c) Physics.IgnoreCollision(c, other, true);
            }
            catch (Exception) { }
        }
    }

    // Whether an effect holds still while time is stopped.
    // With an owner: it holds while the owner is frozen (unless the owner is breaking out). Otherwise the unit it follows
    // decides, and failing that its place: inside one and a half radii of any active stop.
    public static class MC_FxFreeze
    {
        public static void Tag(GameObject go)
        {
            // Stamps the effect with the kit owner running at that moment; with no current owner
            // the effect gets no tag.
            if (go != null && MC_KitRunner.Owner != null) go.AddComponent<MC_FxOwnerTag>().owner = MC_KitRunner.Owner;
        }

        public static DataHandler OwnerOf(GameObject go)
        {
            // Searches from the object upward, so children of a tagged effect share its owner.
            MC_FxOwnerTag tag = go != null ? go.GetComponentInParent<MC_FxOwnerTag>() : null;
            return tag != null ? tag.owner : null;
        }

        private static bool Moving(DataHandler d)
        {
            // A frozen unit that is breaking out still counts as moving; a null unit never counts
            // as moving.
            return d != null && (!MC_Freeze.IsFrozen(d) || MC_Speedster.Breaking(d));
        }

        public static bool ShouldFreeze(DataHandler owner, Vector3 pos, Transform follow)
        {
            // With no active stop, nothing freezes.
            if (MC_TimeStop.Active.Count == 0) return false;
            if (owner != null) return !Moving(owner);
            if (follow != null)
            {
                Unit u = follow.GetComponentInParent<Unit>();
                if (u != null && u.data != null) return !Moving(u.data);
            }
            foreach (MC_TimeStop.Stop s in MC_TimeStop.Active)
                if (s != null && (pos - s.centre).magnitude <= s.radius * 1.5f) return true;
            return false;
        }
    }
}
