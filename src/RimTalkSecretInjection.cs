/*
 * Holds at most one pending secret for the chat system. When a SecretReadyForChat event fires, it
 * stores the pawn and text and alerts the player, and GetPendingSecret hands the text out once.
 * Initialize must run for the event subscription to exist.
 */
using System;
using RimWorld;
using Verse;
using RimTalk.API;

namespace SmartQuestGenerator
{
    /// <summary>
    /// RimTalk秘密注入系统 - 实时向对话催化
    /// </summary>
    public static class RimTalkSecretInjection
    {
        private static bool _initialized = false;
        /// <summary>
        /// A single slot shared by all pawns: a second secret that arrives before the first is
        /// taken overwrites it.
        /// </summary>
        private static string _pendingSecret;
        private static Pawn _secretPawn;

        /// <summary>
        /// 初始化注入系统
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;

            // 订阅秘密事件
            SecretEvents.OnSecretReadyForChat += OnSecretReady;

            Log.Message("[SmartQuestGenerator] RimTalk秘密注入系统已初始化");
        }

        /// <summary>
        /// 当秘密准备好时回调
        /// </summary>
        private static void OnSecretReady(Pawn pawn, string secret)
        {
            if (pawn == null || string.IsNullOrEmpty(secret)) return;

            // 存储待注入的秘密
            _secretPawn = pawn;
            _pendingSecret = secret;

            // 通知玩家
            Messages.Message($"{pawn.LabelShort}的秘密已解锁！", MessageTypeDefOf.PositiveEvent);

            // The log shows at most the first 50 characters, and "..." is appended even when the
            // secret is shorter.
            Log.Message($"[SmartQuestGenerator] {pawn.LabelShort}的秘密已准备好注入: {secret.Substring(0, Math.Min(50, secret.Length))}...");
        }

        /// <summary>
        /// 获取待注入的秘密（供RimTalk Prompt使用）
        /// </summary>
        public static string GetPendingSecret(Pawn pawn)
        {
            // Consumes the secret: the first matching call returns it and clears both fields, and
            // later calls return null.
            if (_secretPawn == pawn && !string.IsNullOrEmpty(_pendingSecret))
            {
                var secret = _pendingSecret;
                _pendingSecret = null;
                _secretPawn = null;
                return secret;
            }
            return null;
        }

        /// <summary>
        /// 检查是否有待注入的秘密
        /// </summary>
        public static bool HasPendingSecret(Pawn pawn)
        {
            // Performs the same test as GetPendingSecret but clears nothing.
            return _secretPawn == pawn && !string.IsNullOrEmpty(_pendingSecret);
        }

        /// <summary>
        /// 获取当前待注入秘密的殖民者
        /// </summary>
        public static Pawn GetPendingSecretPawn()
        {
            return _secretPawn;
        }
    }
}
