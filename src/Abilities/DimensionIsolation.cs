using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// 跨维度碰撞隔离: 处于不同维度的玩家与对象之间的碰撞一律跳过。
    ///
    /// 开关不在此处: 由各调用方传入 targetPlayerId, 本层只做规则裁决。
    ///
    /// 维度编号:
    ///   0 = 原世界 (DimRealWorld)
    ///   1 = D4C 维度 (DimD4C, JoJoPack3Manager)
    ///   其它非 0 = 黑太阳维度 (AbilityPack4Manager.GetBlackSunDimensionId)
    ///
    /// 规则:
    ///   1. StickyRoundedRectangle / DPhysicsRoundedRect / KillZone → 放行
    ///   2. BlackHole → 被隔离玩家不在原世界时拦截
    ///   3. 其它 → 取碰撞对象所有者的维度 (无所有者视为原世界), 与玩家维度不同则拦截
    /// </summary>
    public static class DimensionIsolation
    {
        private static bool _colInfoProbed;
        private static FieldInfo _colColliderPPField;
        private static FieldInfo _colColliderField;
        private static FieldInfo _ppMonoColliderField;
        private static FieldInfo _ppFixTransField;

        /// <summary>原世界的维度 id。</summary>
        public const int DimRealWorld = 0;

        /// <summary>D4C 维度的维度 id。</summary>
        public const int DimD4C = 1;

        public static bool IsPlayerLocalReliable(int playerId)
        {
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            if (p != null && p.IsLocalPlayer) return true;
            try
            {
                object host = HostStaticField?.GetValue(null);
                if (host != null && HostLocalIdField != null && (int)HostLocalIdField.GetValue(host) == playerId)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>取玩家维度 id; 黑太阳维度优先, 其次 D4C, 否则 DimRealWorld(原世界)。</summary>
        public static int GetPlayerDimension(int playerId)
        {
            if (playerId < 0) return DimRealWorld;
            if (AbilityPack4Manager.Instance != null)
            {
                int blackSunDim = AbilityPack4Manager.Instance.GetBlackSunDimensionId(playerId);
                if (blackSunDim != DimRealWorld) return blackSunDim;
            }
            if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInD4C(playerId))
                return DimD4C;
            return DimRealWorld;
        }

        public static bool AreInSameDimension(int playerA, int playerB)
            => GetPlayerDimension(playerA) == GetPlayerDimension(playerB);

        public static bool IsInAlternateDimension(int playerId)
            => GetPlayerDimension(playerId) != DimRealWorld;

        /// <summary>
        /// 给定物理碰撞信息 (CollisionInformation) 和被隔离玩家 ID, 判断是否应该拦截。
        /// 返回 true = 拦截, false = 放行。
        /// </summary>
        public static bool ShouldBlockWorldCollision(int targetPlayerId, object collisionInfo)
        {
            int targetDim = GetPlayerDimension(targetPlayerId);
            GameObject other = ExtractColliderGameObject(collisionInfo);

            if (other == null) return false;

            // 旁路: StickyRoundedRectangle / DPhysicsRoundedRect / KillZone
            if (other.GetComponent<StickyRoundedRectangle>() != null
                || other.GetComponent<DPhysicsRoundedRect>() != null
                || other.GetComponent<KillZone>() != null)
            {
                return false;
            }

            // 黑洞: 被隔离玩家不在原世界时拦截
            BlackHole bh = other.GetComponent<BlackHole>();
            if (bh != null)
            {
                return targetDim != DimRealWorld;
            }

            int other_owner = TryGetEntityOwnerPlayerId(other);
            int otherDim = other_owner >= 0 ? GetPlayerDimension(other_owner) : DimRealWorld;

            // 结论：只看是否跨维度，不限对象类型
            return targetDim != otherDim;
        }

        /// <summary>
        /// 从 GameObject 取所有者 playerId (-1 = 无所有者)。
        /// 优先顺序: 角色本体(PlayerCollision) → slime(SlimeController) → 爆炸(Explosion) → 烟雾(FlammableSmoke) → 手雷(Grenade) → 通用 IPlayerIdHolder。
        /// </summary>
        public static int TryGetEntityOwnerPlayerId(GameObject go)
        {
            if (go == null) return -1;

            // 1. 角色本体
            PlayerCollision pc = go.GetComponent<PlayerCollision>()
                              ?? go.GetComponentInParent<PlayerCollision>();
            if (pc != null) return pc.GetPlayerId();

            // 2. SlimeController
            SlimeController s = go.GetComponent<SlimeController>()
                              ?? go.GetComponentInParent<SlimeController>();
            if (s != null) return s.GetPlayerId();

            // 3. 爆炸 (PlayerOwnerId 属性, 否则读其 backing field)
            Explosion ex = go.GetComponent<Explosion>()
                        ?? go.GetComponentInParent<Explosion>();
            if (ex != null)
            {
                if (ExplosionOwnerProp != null)
                    return (int)ExplosionOwnerProp.GetValue(ex);
                if (ExplosionOwnerBackingField != null)
                    return (int)ExplosionOwnerBackingField.GetValue(ex);
            }

            // 4. 烟雾 (item 字段)
            FlammableSmoke fs = go.GetComponent<FlammableSmoke>()
                              ?? go.GetComponentInParent<FlammableSmoke>();
            if (fs != null && SmokeItemField != null)
            {
                object item = SmokeItemField.GetValue(fs);
                if (item is IPlayerIdHolder) return ((IPlayerIdHolder)item).GetPlayerId();
            }

            // 5. 手雷 (item 字段, 同上)
            Grenade gr = go.GetComponent<Grenade>()
                      ?? go.GetComponentInParent<Grenade>();
            if (gr != null && GrenadeItemField != null)
            {
                object item = GrenadeItemField.GetValue(gr);
                if (item is IPlayerIdHolder) return ((IPlayerIdHolder)item).GetPlayerId();
            }

            // 6. 通用兜底
            if (go.GetComponent<IPlayerIdHolder>() is IPlayerIdHolder phc)
                return phc.GetPlayerId();
            if (go.GetComponentInParent<IPlayerIdHolder>() is IPlayerIdHolder php)
                return php.GetPlayerId();

            return -1;
        }

        /// <summary>
        /// 通过反射从碰撞信息取对方 GameObject:
        /// colliderPP.monobehaviourCollider → colliderPP.fixTrans → collider; 都取不到返回 null。
        /// </summary>
        private static GameObject ExtractColliderGameObject(object collisionInfo)
        {
            if (collisionInfo == null) return null;

            if (!_colInfoProbed)
            {
                _colInfoProbed = true;
                Type infoType = collisionInfo.GetType();
                _colColliderPPField = AccessTools.Field(infoType, "colliderPP");
                _colColliderField = AccessTools.Field(infoType, "collider");
                if (_colColliderPPField != null)
                {
                    Type ppType = _colColliderPPField.FieldType;
                    _ppMonoColliderField = AccessTools.Field(ppType, "monobehaviourCollider");
                    _ppFixTransField = AccessTools.Field(ppType, "fixTrans");
                }
            }

            try
            {
                if (_colColliderPPField != null)
                {
                    object pp = _colColliderPPField.GetValue(collisionInfo);
                    if (pp != null)
                    {
                        if (_ppMonoColliderField != null)
                        {
                            Component mono = _ppMonoColliderField.GetValue(pp) as Component;
                            if (mono != null) return mono.gameObject;
                        }
                        if (_ppFixTransField != null)
                        {
                            Component fixTrans = _ppFixTransField.GetValue(pp) as Component;
                            if (fixTrans != null) return fixTrans.gameObject;
                        }
                    }
                }
                if (_colColliderField != null)
                {
                    Component col = _colColliderField.GetValue(collisionInfo) as Component;
                    if (col != null) return col.gameObject;
                }
            }
            catch { }
            return null;
        }

        private static readonly FieldInfo SmokeItemField = AccessTools.Field(typeof(FlammableSmoke), "item");
        private static readonly FieldInfo GrenadeItemField = AccessTools.Field(typeof(Grenade), "item");
        private static readonly FieldInfo HostStaticField = AccessTools.Field(typeof(Host), "host");
        private static readonly FieldInfo HostLocalIdField = AccessTools.Field(typeof(Host), "localPlayerId");
        private static readonly PropertyInfo ExplosionOwnerProp = AccessTools.Property(typeof(Explosion), "PlayerOwnerId");
        private static readonly FieldInfo ExplosionOwnerBackingField = AccessTools.Field(typeof(Explosion), "<PlayerOwnerId>k__BackingField");
    }

    // ==================== Hook 1: 玩家碰撞 ====================
    /// <summary>
    /// (PlayerCollision.OnCollide 前置拦截)
    /// 玩家与不同维度对象之间的碰撞一律跳过。
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "OnCollide")]
    internal static class Patch_DimensionIsolation_PlayerCollide
    {
        private static bool Prefix(PlayerCollision __instance, CollisionInformation collision)
        {
            if (__instance == null) return true;
            int playerId = __instance.GetPlayerId();
            if (DimensionIsolation.ShouldBlockWorldCollision(playerId, collision))
                return false;
            return true;
        }
    }

    // ==================== Hook 2: 黑洞 ====================
    /// <summary>
    /// (BlackHole.GravityForce / BlackHole.OnCollide 前置拦截)
    /// GravityForce: 持有者在异界时引力为零。
    /// OnCollide: 按原世界视角裁决, 不在原世界的对象跳过黑洞碰撞。
    /// </summary>
    [HarmonyPatch(typeof(BlackHole))]
    internal static class Patch_DimensionIsolation_BlackHole
    {
        /// <summary>
        /// 对象所有者在异界时, 黑洞对其引力返回零并跳过原方法。
        /// </summary>
        [HarmonyPatch("GravityForce")]
        [HarmonyPrefix]
        private static bool PreGravityForce(FixTransform fixTrans, ref BoplFixedMath.Fix __result)
        {
            if (fixTrans == null) return true;
            var holder = fixTrans.GetComponent<IPlayerIdHolder>();
            if (holder != null && DimensionIsolation.IsInAlternateDimension(holder.GetPlayerId()))
            {
                __result = BoplFixedMath.Fix.Zero;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 黑洞接受碰撞时, 对方不在原世界则跳过原方法。
        /// </summary>
        [HarmonyPatch("OnCollide")]
        [HarmonyPrefix]
        private static bool PreOnCollide(CollisionInformation collision)
        {
            // 黑洞侧无 caster 信息, 按 -1 (原世界) 裁决
            return !DimensionIsolation.ShouldBlockWorldCollision(-1, collision);
        }
    }
}
