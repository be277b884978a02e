using BepInEx.Configuration;
using BoplFixedMath;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.Enhancements;
