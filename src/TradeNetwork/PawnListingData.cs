/*
 * Holds one colonist listing received as JSON and prepares it for display. The constructor copies
 * the fields and swaps null skill, trait and mod lists for empty ones. It fills every name in
 * VanillaSkills that is absent from skills with level 0, and decodes an optional base64 portrait
 * (raw 64x64 RGBA32 pixels, as PortraitCache reads it) into a texture. IsInstallable then checks requiredMods against the running mods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>서버 listing JSON 데이터를 보관하는 로컬 구조체</summary>
    public class PawnListingData
    {
        public string tradeId;
        public string id;
        public string name;
        public string role;
        public string status;       // Colonist / Slave 등
        public int age;
        public string gender;
        public string health;
        public string healthDetail;
        public Dictionary<string, int> skills; // key=Skill name, value=level
        public List<string> traits;
        public int price;
        public string seller;
        public int daysAgo;
        public List<string> requiredMods; // 등록에 필요한 모드 packageId 리스트
        public Texture2D portraitTex;     // 초상화

        public bool IsInstallable // 모드 충족 여부
        {
            get
            {
                if (requiredMods == null) return true;
                // Each required id must equal some running mod's PackageId after that PackageId is
                // lowercased; an empty list passes, since All is true when there are no elements.
                return requiredMods.All(id => LoadedModManager.RunningMods.Any(m => m.PackageId.ToLowerInvariant() == id));
            }
        }

        // 로컬 상태
        public bool isInbox = false;
        public bool healthViewedByBuyer = false; // 구매자가 건강 보기 눌렀는지
        /// <summary>
        /// Each entry is a def, a body part and a severity; the constructor leaves the list empty.
        /// </summary>
        public List<(string def, string part, float severity)> hediffs = new List<(string, string, float)>(); // 건강상태 상세

        // 바닐라 12개 스킬 순서
        public static readonly string[] VanillaSkills = new[]
        {
            "사격", "근접", "건설", "채굴",
            "요리", "식물", "동물", "제작",
            "예술", "의학", "사교", "연구"
        };

        public PawnListingData(string tradeId, string id, string name, string role, string status,
            int age, string gender, string health, string healthDetail,
            Dictionary<string, int> skills, List<string> traits,
            int price, string seller, int daysAgo,
            List<string> requiredMods = null,
            string portraitBase64 = null)
        {
            this.tradeId = tradeId;
            this.id = id;
            this.name = name;
            this.role = role;
            this.status = status;
            this.age = age;
            this.gender = gender;
            this.health = health;
            this.healthDetail = healthDetail;
            // Once the padding loop below has run, skills holds all twelve VanillaSkills keys, so
            // a lookup by any of them never misses; extra keys from the server are kept as they
            // are.
            this.skills = skills ?? new Dictionary<string, int>();
            this.traits = traits ?? new List<string>();
            this.price = price;
            this.seller = seller;
            this.daysAgo = daysAgo;
            this.requiredMods = requiredMods ?? new List<string>();

            // 스킬 딕셔너리 보정: 없는 스킬은 0으로
            foreach (var sk in VanillaSkills)
                if (!this.skills.ContainsKey(sk)) this.skills[sk] = 0;

            // 초상화 디코딩
            if (!string.IsNullOrEmpty(portraitBase64))
            {
                // Invalid base64 throws FormatException out of the constructor, and fewer bytes
                // than 64x64 RGBA32 pixels throw out of LoadRawTextureData.
                byte[] bytes = Convert.FromBase64String(portraitBase64);
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(bytes);
                tex.Apply();
                portraitTex = tex;
            }
        }
    }
}
