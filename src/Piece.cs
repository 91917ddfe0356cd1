using HarmonyLib;
using UnityEngine;

namespace ExtraShopItems
{
}
