/*
 * Finds the player avatar behind any component and collects the renderers that draw its
 * appearance. Renderers come from two roots, the avatar's visuals object and its cosmetics object.
 * Resolve keeps only renderers with a PlayerMaterial close above them, while
 * ResolveForInvisibility takes every renderer under those roots. Both return a list without
 * duplicates, which is empty rather than null when no avatar is found.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiPlayerVisualRendererResolver
    {
        public static PlayerAvatar ResolveAvatar(Component owner)
        {
            if (owner == null)
            {
                return null;
            }

            // The cast is tried first, then the same GameObject, then its parents.
            PlayerAvatar avatar = owner as PlayerAvatar;
            if (avatar == null)
            {
                avatar = owner.GetComponent<PlayerAvatar>();
            }

            if (avatar == null)
            {
                avatar = owner.GetComponentInParent<PlayerAvatar>();
            }

            return avatar;
        }

        public static bool IsLocalViewerAvatar(Component owner)
        {
            PlayerAvatar avatar = RtiPlayerVisualRendererResolver.ResolveAvatar(owner);
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            // False whenever either avatar is null, including when no local instance exists.
            return avatar != null && localAvatar != null && avatar == localAvatar;
        }

        public static Transform ResolveSharedCoordinateRoot(Component owner)
        {
            PlayerAvatar avatar = RtiPlayerVisualRendererResolver.ResolveAvatar(owner);
            if (avatar == null)
            {
                return null;
            }

            // Visuals are preferred; cosmetics are used only when visuals are missing, and null is
            // returned when both are.
            if (avatar.playerAvatarVisuals != null)
            {
                return avatar.playerAvatarVisuals.transform;
            }

            if (avatar.playerCosmetics != null)
            {
                return avatar.playerCosmetics.transform;
            }

            return null;
        }

        public static List<Renderer> Resolve(Component owner)
        {
            return RtiPlayerVisualRendererResolver.ResolveInternal(owner, true);
        }

        public static List<Renderer> ResolveForInvisibility(Component owner)
        {
            return RtiPlayerVisualRendererResolver.ResolveInternal(owner, false);
        }

        private static List<Renderer> ResolveInternal(Component owner, bool requirePlayerMaterialAssociation)
        {
            List<Renderer> renderers = new List<Renderer>();
            // Both id sets are shared across the two root calls. The first stops one object being
            // scanned twice when visuals and cosmetics are the same object. The second stops a
            // renderer under both roots being listed twice.
            HashSet<int> rootInstanceIds = new HashSet<int>();
            HashSet<int> rendererInstanceIds = new HashSet<int>();
            PlayerAvatar avatar = RtiPlayerVisualRendererResolver.ResolveAvatar(owner);
            if (avatar == null)
            {
                return renderers;
            }

            // Prefer explicit avatar roots over the whole avatar hierarchy.
            RtiPlayerVisualRendererResolver.TryAddAppearanceRoot(avatar.playerAvatarVisuals == null ? null : avatar.playerAvatarVisuals.gameObject, requirePlayerMaterialAssociation, rootInstanceIds, rendererInstanceIds, renderers);
            // Visuals renderers end up ahead of cosmetics renderers in the list.
            RtiPlayerVisualRendererResolver.TryAddAppearanceRoot(avatar.playerCosmetics == null ? null : avatar.playerCosmetics.gameObject, requirePlayerMaterialAssociation, rootInstanceIds, rendererInstanceIds, renderers);
            return renderers;
        }

        private static void TryAddAppearanceRoot(GameObject root, bool requirePlayerMaterialAssociation, HashSet<int> rootInstanceIds, HashSet<int> rendererInstanceIds, List<Renderer> renderers)
        {
            if (root == null || rootInstanceIds == null || rendererInstanceIds == null || renderers == null)
            {
                return;
            }

            int rootInstanceId;
            try
            {
                // Any exception while reading the id skips this root entirely.
                rootInstanceId = root.GetInstanceID();
            }
            catch
            {
                return;
            }

            if (!rootInstanceIds.Add(rootInstanceId))
            {
                return;
            }

            Renderer[] candidates;
            try
            {
                // Passing true includes renderers on inactive children.
                candidates = root.GetComponentsInChildren<Renderer>(true);
            }
            catch
            {
                return;
            }

            foreach (Renderer renderer in candidates)
            {
                if (renderer == null)
                {
                    continue;
                }

                // The PlayerMaterial filter applies only on the Resolve path.
                if (requirePlayerMaterialAssociation &&
                    !RtiPlayerVisualRendererResolver.HasPlayerMaterialAssociation(renderer, root.transform))
                {
                    continue;
                }

                int rendererInstanceId;
                try
                {
                    // A renderer whose id cannot be read is skipped, not listed.
                    rendererInstanceId = renderer.GetInstanceID();
                }
                catch
                {
                    continue;
                }

                // Overlapping roots and shared ancestors must not process one physical renderer multiple times.
                if (rendererInstanceIds.Add(rendererInstanceId))
                {
                    renderers.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Checks the renderer's own object and up to two parents, three objects at most, and stops
        /// early at the appearance root after checking it. A renderer three levels below a root
        /// that alone carries PlayerMaterial fails, because the root is never reached.
        /// </summary>
        private static bool HasPlayerMaterialAssociation(Renderer renderer, Transform appearanceRoot)
        {
            if (renderer == null || appearanceRoot == null)
            {
                return false;
            }

            Transform current = renderer.transform;
            int depth = 0;

            // Walk a short parent chain, stopping at the appearance root, looking for a PlayerMaterial component.
            while (current != null && depth <= 2)
            {
                try
                {
                    // An exception here counts as not found, and the walk moves on to the parent.
                    if (current.GetComponent<PlayerMaterial>() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                if (current == appearanceRoot)
                {
                    break;
                }

                current = current.parent;
                depth++;
            }

            return false;
        }
    }
}
