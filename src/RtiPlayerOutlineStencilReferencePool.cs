/*
 * Hands out stencil reference values 1 to 255 under a lock, each reserved until Release. The
 * search runs round-robin from just after the last value given, so a freed value is not handed out
 * again at once. When every value is taken, Acquire returns 1.
 */
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiPlayerOutlineStencilReferencePool
    {
        private static readonly object LockObject = new object();
        /// <summary>
        /// Slot 0 is never reserved; only indices 1 to 255 are used.
        /// </summary>
        private static readonly bool[] ReservedReferences = new bool[256];
        private static int nextReference = 1;

        public static int Acquire()
        {
            lock (LockObject)
            {
                for (int reservedCount = 0; reservedCount < 255; reservedCount++)
                {
                    // Maps the loop count onto 1 to 255 starting at the cursor and wrapping, so a
                    // cursor of 254 tries 254, 255, 1, 2 and onward.
                    int reference = 1 + (RtiPlayerOutlineStencilReferencePool.nextReference - 1 + reservedCount) % 255;
                    if (RtiPlayerOutlineStencilReferencePool.ReservedReferences[reference])
                    {
                        continue;
                    }

                    RtiPlayerOutlineStencilReferencePool.ReservedReferences[reference] = true;
                    // The cursor moves past the value returned, wrapping from 255 back to 1.
                    RtiPlayerOutlineStencilReferencePool.nextReference = reference == 255
                        ? 1
                        : reference + 1;
                    return reference;
                }
            }

            // All tokens are currently held by distinct identities.
            return 1;
        }

        public static void Release(int reference)
        {
            // Values outside 1 to 255 are ignored.
            if (reference <= 0 || reference >= RtiPlayerOutlineStencilReferencePool.ReservedReferences.Length)
            {
                return;
            }

            lock (LockObject)
            {
                RtiPlayerOutlineStencilReferencePool.ReservedReferences[reference] = false;
            }
        }
    }
}
