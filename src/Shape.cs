/*
 * A plain holder for two Vector3 arrays and an int array.
 */
using UnityEngine;

namespace ExtraShopItems {
    internal sealed class Shape { public Vector3[] V, N; public int[] T; }
} // namespace
