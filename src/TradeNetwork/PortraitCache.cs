/*
 * Keeps one decoded portrait texture per trade id, built from base64 raw pixel data and reused
 * until Clear destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    public static class PortraitCache
    {
        private static readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();

        public static Texture2D Get(string tradeId)
        {
            return _cache.TryGetValue(tradeId, out var tex) ? tex : null;
        }

        public static void Register(string tradeId, string base64Raw)
        {
            // Existing ids are never overwritten, so a second Register for the same id does
            // nothing.
            if (string.IsNullOrEmpty(base64Raw) || _cache.ContainsKey(tradeId)) return;
            Texture2D tex = null;
            try
            {
                byte[] rawBytes = Convert.FromBase64String(base64Raw);
                // Bytes are loaded as raw 64 by 64 RGBA32 pixels, four bytes each, 16384 in total.
                tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(rawBytes);
                tex.Apply();
                _cache[tradeId] = tex;
            }
            catch (Exception ex)
            {
                // On failure nothing is cached and the texture is destroyed, so a later Register
                // with the same id tries again.
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Log.Warning($"[TradeNetwork] 초상화 디코딩 실패 ({tradeId}): {ex.Message}");
            }
        }

        public static void Clear()
        {
            foreach (var tex in _cache.Values)
                UnityEngine.Object.Destroy(tex);
            _cache.Clear();
        }
    }
}
