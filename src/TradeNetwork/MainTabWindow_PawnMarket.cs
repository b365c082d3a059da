/*
 * Draws a six-tab trading window and runs the buy, receive, recall, listing and request actions
 * from it. TradeManager holds the shared listing, inbox and in-progress id data, and CartManager
 * with CartProcessor holds and processes the buy, receive and cancel carts. Each frame
 * DoWindowContents draws the header, rebuilds the tab strip and hands the inner rect to one tab
 * drawer, first rebuilding the pawn grid when needDataSync is set and no refresh is running.
 * Registering local pawns or items sends one entry at a time to GasApiClient and removes each
 * registered thing from the map once its call succeeds. Colonists and prisoners tied to a sold
 * humanlike may gain a memory. The GasApiClient callbacks here are queued onto
 * MainThreadDispatcher before they touch game or window state.
 */
using System;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse;
using Newtonsoft.Json.Linq;
using Verse.Sound;
using System.Collections.Generic;


namespace TradeNetwork
{
    public enum MarketTab { Recruits, Gear, Profile, MyListings, Requests, Inbox }
    public enum ProfileTab { Items, Pawns, Rewards }

    /// <summary>
    /// Every piece of UI state lives in instance fields and survives tab switches for as long as
    /// this window object exists; only the Steam id is static and shared with other code through
    /// SteamIdStatic.
    /// </summary>
    public class MainTabWindow_PawnMarket : MainTabWindow
    {
        /* ═════════ 데이터/상태 ═════════ */
        private const float RowH = 36f;
        /// <summary>
        /// Used as the checkbox size, the mini header height, the price-editor button column and
        /// the cart row's remove-button column, so changing it resizes all of those together.
        /// </summary>
        private const float MiniRowH = 24f;
        /// <summary>
        /// Filled lazily by SteamId: ??= calls SteamIdHelper.Get only while the cached value is
        /// null, so a null result is retried on the next access instead of being cached.
        /// </summary>
        static string steamId;
        public static string SteamIdStatic => SteamId;
        static string SteamId => steamId ??= SteamIdHelper.Get();

        /// <summary>
        /// The window asks for a fixed 1280 by 850 size; the column widths below (308 for sidebars,
        /// thirds for the Gear tab) are laid out against this space.
        /// </summary>
        public override Vector2 RequestedTabSize => new Vector2(1280f, 850f);
        
        MarketTab currentTab = MarketTab.Recruits;
        /// <summary>
        /// Three separate sub-tab selectors share the ProfileTab enum: Profile and My Listings use
        /// Items and Pawns, and the Inbox also uses Rewards.
        /// </summary>
        ProfileTab currentProfileTab = ProfileTab.Items;       // 기본 탭: 아이템
        ProfileTab currentInboxTab = ProfileTab.Items;         // 보관함 하위 탭: 아이템
        ProfileTab currentMyListingsTab = ProfileTab.Items;    // 기본 탭: 아이템
        Vector2 gridScroll = Vector2.zero;
        Vector2 cartScroll = Vector2.zero;
        Vector2 centerScroll = Vector2.zero;
        Vector2 rightScroll = Vector2.zero;
        const float CartRowH = 52f;
        const float CartRowPad = 5f;
        List<TabRecord> tabs = new List<TabRecord>();
        /// <summary>
        /// Filter for the Gear tab, set to allow everything in the constructor; DrawMarketItems
        /// shows only listings whose resolved ThingDef it allows, and the filter UI on the right
        /// edits it in place.
        /// </summary>
        readonly ThingFilter marketFilter = new ThingFilter();
        readonly ThingFilterUI.UIState filterState = new ThingFilterUI.UIState();
        /// <summary>
        /// Cards shown on the Recruits grid, replaced as a whole by SyncListings rather than
        /// edited, so a card added to the buy cart stays visible until the next sync.
        /// </summary>
        List<PawnListingData> listings = new List<PawnListingData>();
        /// <summary>
        /// Both lists are rebuilt by RebuildPawnList when the Profile tab is chosen; selectedPawns
        /// is the pawn registration queue, and clearing it there drops any earlier selection.
        /// </summary>
        List<Pawn> localPawns = new List<Pawn>();
        readonly List<Pawn> selectedPawns = new List<Pawn>();
        /// <summary>
        /// Per-pawn price percentage and edit toggle, keyed by Pawn object; DrawPawnRegQueue adds
        /// the defaults 100 and false the first time a pawn appears in the queue, and
        /// ProcessNextPawn falls back to 100 when no entry exists.
        /// </summary>
        Dictionary<Pawn, int> pawnPricePct = new Dictionary<Pawn, int>();
        Dictionary<Pawn, bool> pawnPriceEditMode = new Dictionary<Pawn, bool>();
        /// <summary>
        /// One entry per ThingDef of sellable items on the current map, built by RebuildItemList;
        /// the item queue is simply the entries whose RegisterCount is above zero.
        /// </summary>
        List<ItemEntry> localItems = new List<ItemEntry>();
        string pawnSearch = "";
        string itemSearch = "";
        string priceBuf = "";
        int setPrice = 0;
        /// <summary>
        /// Collects (message, success) pairs reported per item by a cart batch; each batch clears
        /// it before starting.
        /// </summary>
        readonly List<(string, bool)> log = new List<(string, bool)>();
        /// <summary>
        /// itemRegProcessing and pawnRegProcessing are set when a registration queue starts and
        /// cleared on the main thread after its last entry; while set, the matching Profile panes
        /// are disabled and covered by an overlay.
        /// </summary>
        bool itemRegProcessing = false;
        string itemRegStatus = ""; bool itemRegOk = false;
        bool pawnRegProcessing = false;
        /// <summary>
        /// Set after any refresh is started; DoWindowContents consumes it only once both list and
        /// inbox refreshes have finished, so SyncListings reads completed data.
        /// </summary>
        bool needDataSync = true;
        /// <summary>
        /// Each list keeps its own scroll position so switching sub-tabs does not carry one list's
        /// offset into another; the sub-tab buttons reset only the position of the list they switch
        /// to.
        /// </summary>
        Vector2 myListingsPawnScroll = Vector2.zero;
        Vector2 myListingsItemScroll = Vector2.zero;
        Vector2 cancelCartScroll = Vector2.zero;
        Vector2 inboxPawnScroll = Vector2.zero;
        Vector2 inboxItemScroll = Vector2.zero;
        Vector2 inboxCartScroll = Vector2.zero;
        Vector2 inboxRewardScroll = Vector2.zero;
        Vector2 myRequestScroll = Vector2.zero;
        Vector2 requestScrollPosition = Vector2.zero;

        /// <summary>
        /// A null parent filter lets the Gear tab start with every def allowed.
        /// </summary>
        public MainTabWindow_PawnMarket() => marketFilter.SetAllowAll(null);
        /// <summary>
        /// Opening the window clears the filter's quick search, starts both network refreshes and
        /// requests a grid sync for when they finish.
        /// </summary>
        public override void PreOpen() { base.PreOpen(); filterState.quickSearch.Reset(); TradeManager.Instance.RefreshList(); TradeManager.Instance.RefreshInbox(SteamId); needDataSync = true; }
        /// <summary>
        /// Releases the filter search field's keyboard focus when the player clicks outside the
        /// window.
        /// </summary>
        public override void Notify_ClickOutsideWindow() { base.Notify_ClickOutsideWindow(); filterState.quickSearch.Unfocus(); }
        /// <summary>
        /// Same refresh sequence as PreOpen without the search reset; the refresh button and the
        /// batch completion handlers rely on it or repeat it.
        /// </summary>
        void RefreshAll() { TradeManager.Instance.RefreshList(); TradeManager.Instance.RefreshInbox(SteamId); needDataSync = true; }
        /// <summary>
        /// Keeps only listings whose data type is "Pawn", dropping those already in the buy cart
        /// and those whose trade id is being processed; the remaining ones are converted to cards
        /// in ListedItems order.
        /// </summary>
        void SyncListings() { listings = new List<PawnListingData>(); foreach (var x in TradeManager.Instance.ListedItems.Where(x => x.ItemData?["type"]?.ToString() == "Pawn" && !CartManager.IsInBuyCart(x.TradeId) && !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId))) listings.Add(CreatePawnListingData(x.TradeId, x.Label, x.ItemData, x.Price, x.SellerId, x.Portrait)); }
        /// <summary>
        /// Builds the display record for a pawn from its serialized JSON; missing fields fall back
        /// to defaults, and defs that are not loaded fall back to raw defNames. The Recruits grid,
        /// the inbox and My Listings cards and the local detail buttons all share it.
        /// </summary>
        PawnListingData CreatePawnListingData(string tradeId, string label, JObject data, int price, string sellerId, string portraitBase64)
        {
            string name = label;
            var nameObj = data?["name"] as JObject;
            // A Triple name becomes first "nick" last, e.g. first A, nick B, last C gives A "B" C;
            // a Single name uses its name field; any other or missing name keeps the listing
            // label.
            if (nameObj != null) { var nt = nameObj["type"]?.ToString(); if (nt == "Triple") name = $"{nameObj["first"]} \"{nameObj["nick"]}\" {nameObj["last"]}"; else if (nt == "Single") name = nameObj["name"]?.ToString() ?? name; }
            // Defaults when absent: gender "Unknown", age 0, status "Colonist"; role is the
            // PawnKindDef label upper-cased, or "UNKNOWN" when kindDef is missing or not loaded
            // here.
            string gender = data?["gender"]?.ToString() ?? "Unknown"; int age = data?["ageBio"]?.ToObject<int>() ?? 0; string status = data?["pawnStatus"]?.ToString() ?? "Colonist"; string role = "UNKNOWN"; string kind = data?["kindDef"]?.ToString(); if (!string.IsNullOrEmpty(kind)) { var pk = DefDatabase<PawnKindDef>.GetNamedSilentFail(kind); if (pk != null) role = pk.LabelCap.ToString().ToUpper(); }
            // Skills with no def or a level of 0 or below are skipped; keys are the mapped display
            // names, so a repeated def overwrites the earlier level.
            var skillDict = new Dictionary<string, int>(); var skills = data?["skills"] as JArray; if (skills != null) { foreach (var s in skills) { string defName = s["def"]?.ToString(); int level = s["level"]?.ToObject<int>() ?? 0; if (string.IsNullOrEmpty(defName) || level <= 0) continue; skillDict[SkillDefToKorean(defName)] = level; } }
            // A trait shows the label for its degree when the TraitDef is loaded (falling back to
            // its defName when that label is null) and the raw defName when it is not loaded.
            var traitList = new List<string>(); var traits = data?["traits"] as JArray; if (traits != null) { foreach (var t in traits) { string defName = t["def"]?.ToString(); if (string.IsNullOrEmpty(defName)) continue; var def = DefDatabase<TraitDef>.GetNamedSilentFail(defName); int degree = t["degree"]?.ToObject<int>() ?? 0; traitList.Add(def == null ? defName : (def.DataAtDegree(degree)?.label ?? def.defName)); } }
            // Any hediff at all marks the pawn "Injured", and injuryArea shows only the first
            // hediff's label, or its raw defName when the def is not loaded.
            string health = "Good"; string injuryArea = "Good"; var hediffs = data?["hediffs"] as JArray; if (hediffs != null && hediffs.Count > 0) { health = "Injured"; string first = hediffs[0]?["def"]?.ToString() ?? ""; var def = DefDatabase<HediffDef>.GetNamedSilentFail(first); injuryArea = def != null ? (string)def.LabelCap : first; }
            // Mod ids are lower-cased so they can be compared with lower-cased running PackageIds
            // in the card and inbox mod checks.
            var requiredMods = new List<string>(); var modsArray = data?["requiredMods"] as JArray; if (modsArray != null)
                requiredMods = modsArray.Select(t => t.ToString().ToLowerInvariant()).ToList();
            // Serial is "#" plus at most the first six characters upper-cased, e.g. trade id
            // "ab12cd34" gives "#AB12CD"; a shorter id is used whole. Days ago is fixed at 0.
            var pawn = new PawnListingData(
                tradeId: tradeId,
                id: $"#{tradeId.Substring(0, Mathf.Min(tradeId.Length, 6)).ToUpper()}",
                name: name,
                role: role,
                status: status,
                age: age,
                gender: gender,
                health: health,
                healthDetail: injuryArea,
                skills: skillDict,
                traits: traitList,
                price: price,
                seller: sellerId,
                daysAgo: 0,
                requiredMods: requiredMods,
                portraitBase64: portraitBase64
            );
            // Second pass over the same hediffs to fill the detail list; a missing part label
            // falls back to partDef and then to a whole-body label, and a missing severity becomes
            // 0.
            var hediffsArray = data?["hediffs"] as JArray;
            if (hediffsArray != null)
            {
                foreach (var h in hediffsArray)
                {
                    string defName = h["def"]?.ToString() ?? "";
                    float severity = h["severity"]?.ToObject<float>() ?? 0f;
                    string partLabel = h["partLabel"]?.ToString() ?? h["partDef"]?.ToString() ?? "전신";
                    var def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
                    pawn.hediffs.Add((def != null ? (string)def.LabelCap : defName, partLabel, severity));
                }
            }
            return pawn;
        }
        /// <summary>
        /// Maps the twelve vanilla skill defNames to fixed display labels; any other defName, such
        /// as a modded skill, passes through unchanged.
        /// </summary>
        static string SkillDefToKorean(string defName) => defName switch { "Shooting" => "사격", "Melee" => "근접", "Construction" => "건설", "Mining" => "채굴", "Cooking" => "요리", "Plants" => "식물", "Animals" => "동물", "Crafting" => "제작", "Artistic" => "예술", "Medicine" => "의학", "Social" => "사교", "Intellectual" => "연구", _ => defName };

        /// <summary>
        /// Runs every GUI frame: header, tab strip, a deferred grid sync, then exactly one tab body
        /// drawn inside the contracted inner rect.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.DrawBoxSolid(inRect, RWMarketColors.DarkBg);
            Rect topRow = new Rect(inRect.x, inRect.y, inRect.width, 45f);
            // 수동 새로고침 버튼
            var refreshRect = new Rect(topRow.x + 14f, topRow.y + 4f, 32f, 32f);
            // The refresh button is greyed while either refresh is still running, so a second pair
            // of requests cannot be started mid-refresh; GUI.enabled is restored straight after.
            bool isRefreshingAny = TradeManager.Instance.IsRefreshingList || TradeManager.Instance.IsRefreshingInbox;
            if (isRefreshingAny) GUI.enabled = false;
            if (Widgets.ButtonText(refreshRect, "↻")) RefreshAll();
            if (isRefreshingAny) GUI.enabled = true;
            Text.Font = GameFont.Medium; GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(refreshRect.xMax + 10f, topRow.y + 5f, 350f, topRow.height), "TradeHub_Title".Translate());
            Text.Font = GameFont.Small; Text.Anchor = TextAnchor.MiddleRight; GUI.color = RWMarketColors.SubText;
            // Right-aligned over the whole top row: the Steam id, silver available on the current
            // map and the buy cart total.
            Widgets.Label(topRow, $"{SteamId}  🪙 {"TradeHub_Header_Available".Translate()}: {TradeManager.Instance.AvailableSilver(Find.CurrentMap):N0} / " +
                                   $"{"TradeHub_Header_Cart".Translate()}: {CartManager.BuyCartTotalPrice:N0}");
            Text.Anchor = TextAnchor.UpperLeft; GUI.color = Color.white;
            
            // The body starts 85 pixels down, leaving the 45-pixel header plus room for the tab
            // strip that TabDrawer draws above inner.
            float topY = 85f;
            Rect inner = new Rect(inRect.x, inRect.y + topY, inRect.width, inRect.height - topY);

            // Tabs are rebuilt each frame so each record's selected flag follows currentTab.
            // Choosing Profile rebuilds the local pawn and item lists, which also clears the pawn
            // selection, and choosing My Listings empties the cancel cart.
            tabs.Clear();
            tabs.Add(new TabRecord("TradeHub_Tab_Recruits".Translate(), () => currentTab = MarketTab.Recruits, currentTab == MarketTab.Recruits));
            tabs.Add(new TabRecord("TradeHub_Tab_Gear".Translate(), () => currentTab = MarketTab.Gear, currentTab == MarketTab.Gear));
            tabs.Add(new TabRecord("TradeHub_Tab_Profile".Translate(), () => { currentTab = MarketTab.Profile; RebuildPawnList(); RebuildItemList(); }, currentTab == MarketTab.Profile));
            tabs.Add(new TabRecord("TradeHub_Tab_MyListings".Translate(), () => { currentTab = MarketTab.MyListings; CartManager.ClearCancelCart(); }, currentTab == MarketTab.MyListings));
            tabs.Add(new TabRecord("TradeHub_Tab_Requests".Translate(), () => currentTab = MarketTab.Requests, currentTab == MarketTab.Requests)); // ▼ 의뢰 탭
            tabs.Add(new TabRecord("TradeHub_Tab_Inbox".Translate(), () => currentTab = MarketTab.Inbox, currentTab == MarketTab.Inbox));
            TabDrawer.DrawTabs(inner, tabs, 200f); Widgets.DrawMenuSection(inner);
            // Sync happens here, before the tab body is drawn, so the Recruits grid built in this
            // frame already reflects finished refreshes.
            if (needDataSync && !TradeManager.Instance.IsRefreshingList && !TradeManager.Instance.IsRefreshingInbox) { SyncListings(); needDataSync = false; }
            Rect r = inner.ContractedBy(8f);
            switch (currentTab)
            {
                // The grid takes the width minus 316 and the cart sits in the rightmost 308,
                // leaving an 8-pixel gap; while the list refreshes a loading message covers both.
                case MarketTab.Recruits:
                    Rect cen = new Rect(r.x, r.y, r.width - 316f, r.height);
                    Rect side = new Rect(r.xMax - 308f, r.y, 308f, r.height);
                    // 로딩 중일 때 전용 로딩 화면
                    if (TradeManager.Instance.IsRefreshingList)
                    {
                        DrawCentered(r, "TradeHub_Loading_List".Translate());
                    }
                    else
                    {
                        DrawGrid(cen);
                        DrawSidebarCart(side);
                    }
                    break;
                // Three equal columns: the item list on the left, the buy cart in the middle and
                // the def filter on the right; the left two are 8 narrower to leave room for the
                // divider lines drawn at x - 4.
                case MarketTab.Gear:
                    float third = r.width / 3f;
                    Rect itemsRect = new Rect(r.x, r.y, third - 8f, r.height);
                    Rect cartRect = new Rect(r.x + third, r.y, third - 8f, r.height);
                    Rect filterRect = new Rect(r.x + third * 2f, r.y, third, r.height);
                    Widgets.DrawLineVertical(cartRect.x - 4f, r.y, r.height);
                    Widgets.DrawLineVertical(filterRect.x - 4f, r.y, r.height);
                    DrawMarketItemsFilter(filterRect);
                    DrawMarketItems(itemsRect);
                    DrawSidebarCart(cartRect);
                    break;
                case MarketTab.Inbox:
                    DrawInboxList(r);
                    break;
                case MarketTab.Profile:
                    Rect center = new Rect(r.x, r.y, r.width - 316f, r.height);
                    Rect right = new Rect(r.xMax - 308f, r.y, 308f, r.height);
                    Widgets.DrawLineVertical(right.x - 4f, r.y, r.height);
                    DrawProfile(center, right);
                    break;
                case MarketTab.MyListings:
                    DrawMyListings(r);
                    break;
                case MarketTab.Requests:
                    DrawRequestTab(r);
                    break;
            }
        }

        // ▼ 공통 카트 행 렌더러
        static void DrawCartRow(Rect rowRect, TradeItem item, Action onRemove, bool processing)
        {
            // Icon lookup tries ItemDef first and, for a Bundle, the defName of its first inner
            // item; only Item-category defs get a real icon, while pawns and unresolved defs get a
            // faint placeholder box.
            var cols = new RectDivider(rowRect.ContractedBy(CartRowPad, 2f), rowRect.GetHashCode(), new Vector2(4f, 0f));
            // 아이콘
            var iconRect = cols.NewCol(44f);
            
            ThingDef idef = DefDatabase<ThingDef>.GetNamedSilentFail(item.ItemDef);
            if (idef == null && item.ItemData?["type"]?.ToString() == "Bundle")
            {
                string innerDef = item.ItemData?["items"]?.FirstOrDefault()?["defName"]?.ToString();
                if (!string.IsNullOrEmpty(innerDef)) idef = DefDatabase<ThingDef>.GetNamedSilentFail(innerDef);
            }

            if (idef != null && idef.category == ThingCategory.Item) Widgets.ThingIcon(iconRect.ContractedBy(2f), idef);
            else
            {
                // 폰 또는 정의를 찾을 수 없는 물품에 플레이스홀더 아이콘 표시
                Widgets.DrawBoxSolid(iconRect.ContractedBy(2f), RWMarketColors.PortraitBg);
                GUI.color = new Color(1f, 1f, 1f, 0.2f);
                Widgets.DrawTextureFitted(iconRect.ContractedBy(4f), Widgets.PlaceholderIconTex, 1f);
                GUI.color = Color.white;
            }

            // 삭제 버튼 자리 (오른쪽)
            var removeCol = cols.NewCol(MiniRowH, HorizontalJustification.Right);

            // 텍스트 섹션
            Rect textRect = cols.Rect;
            var topRect = textRect.TopHalf();
            var botRect = textRect.BottomHalf();

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(topRect, item.Label.Truncate(topRect.width));

            Text.Font = GameFont.Tiny;
            GUI.color = RWMarketColors.SubText;
            // A row counts as a pawn if either its def is a pawn def or its data says "Pawn";
            // pawns and bundles show a type label instead of a quantity.
            bool isPawn = (idef != null && idef.category == ThingCategory.Pawn) || item.ItemData?["type"]?.ToString() == "Pawn";
            bool isBundle = item.ItemData?["type"]?.ToString() == "Bundle";
            // Missing stackCount yields "-" because the null-conditional chain produces null
            // before the format call.
            string qtyVal = item.ItemData?["stackCount"]?.ToObject<int>().ToString("N0") ?? "-";
            var qtyInfo = isPawn ? "TradeHub_Item_PawnType".Translate().ToString() : isBundle ? "TradeHub_Item_Bundle".Translate().ToString() : $"{"TradeHub_Item_Qty".Translate()}: {qtyVal}";
            Widgets.Label(botRect, qtyInfo);
            GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
            
            // 삭제 버튼 (배치 처리 중에는 숨김)
            if (onRemove != null && !processing)
            {
                var btnRect = new Rect(removeCol.x, removeCol.y + (removeCol.height - 20f) / 2f, 20f, 20f);
                if (Widgets.ButtonImage(btnRect, TexButton.CloseXSmall)) onRemove();
            }

            GUI.color = RWMarketColors.Separator; Widgets.DrawLineHorizontal(rowRect.x, rowRect.yMax - 1f, rowRect.width); GUI.color = Color.white;
            // The content summary tooltip covers the whole row, including the icon and remove
            // button.
            if (!string.IsNullOrEmpty(item.ContentSummary))
            {
                TooltipHandler.TipRegion(rowRect, item.ContentSummary);
            }
        }



        // 카트 패널 공통 그리기
        void DrawCartPanel<T>(Rect rect, string titleKey, IList<T> items, ref Vector2 scroll,
                              Action<Rect, T> drawItem, float itemHeight,
                              string emptyKey, string buttonKey, bool processing,
                              string processingKey, Action onButton)
        {
            // Shared by the buy, receive and cancel carts. Layout inside the 10-pixel margin: a
            // 22-pixel title, the list from 28 down, then a RowH-high button 6 pixels below the
            // list; e.g. content height 500 gives a 430-pixel list and a button starting at
            // content.yMax - 36.
            Widgets.DrawMenuSection(rect);
            var content = rect.ContractedBy(10f);
            var headerDivider = new RectDivider(content.TopPartPixels(22f), 0);
            Text.Font = GameFont.Small; GUI.color = RWMarketColors.GoldText;
            Widgets.Label(headerDivider, titleKey.Translate());
            GUI.color = Color.white; Text.Font = GameFont.Small;

            Rect scrollView = new Rect(content.x, content.y + 28f, content.width, content.height - 28f - RowH - 6f);
            Rect buttonRect = new Rect(content.x, scrollView.yMax + 6f, content.width, RowH);

            float viewH = items.Count * itemHeight;
            // The view is at least as tall as the scroll area so the empty message is centred in
            // the visible box rather than in a zero-height view.
            Rect viewRect = new Rect(0f, 0f, scrollView.width - 16f, Mathf.Max(viewH, scrollView.height));
            Widgets.BeginScrollView(scrollView, ref scroll, viewRect);
            if (items.Count == 0) { DrawCentered(new Rect(0f, 0f, viewRect.width, viewRect.height), emptyKey.Translate()); }
            else for (int i = 0; i < items.Count; i++) drawItem(new Rect(0f, i * itemHeight, viewRect.width, itemHeight), items[i]);
            Widgets.EndScrollView();
            // The action button appears only when the cart has entries; while processing it is
            // replaced by a yellow status label so the batch cannot be started twice from here.
            if (items.Count > 0)
            {
                if (processing)
                {
                    GUI.color = Color.yellow;
                    Text.Anchor = TextAnchor.MiddleCenter;
                    Widgets.Label(buttonRect, processingKey.Translate());
                    GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
                }
                else if (Widgets.ButtonText(buttonRect, buttonKey.Translate())) onButton?.Invoke();
            }
        }
        void DrawSidebarCart(Rect rect)
        {
            // Works on a ToList snapshot so a remove callback fired while drawing does not change
            // the list being drawn.
            var items = CartManager.BuyCart.ToList();
            DrawCartPanel(rect, "TradeHub_Cart_Title", items, ref cartScroll,
                (rowRect, item) => DrawCartRow(rowRect, item, () => CartManager.RemoveFromBuyCart(item.TradeId), CartProcessor.IsBuyProcessing),
                CartRowH, "TradeHub_Cart_Empty", "TradeHub_Cart_Confirm",
                CartProcessor.IsBuyProcessing, "TradeHub_Cart_Processing",
                () =>
                {
                    // The completion message counts successes s and failures f and uses a positive
                    // style only when at least one purchase succeeded; both the listing and the
                    // inbox are refreshed because bought goods land in the inbox.
                    log.Clear();
                    CartProcessor.ProcessBuyCart(SteamId, Find.CurrentMap,
                        onProgress: (item, ok, msg) => log.Add((msg, ok)),
                        onAllDone: (s, f) =>
                        {
                            Messages.Message("TradeHub_Cart_BuyDone".Translate(s, f),
                                s > 0 ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.RejectInput, true);
                            TradeManager.Instance.RefreshList();
                            TradeManager.Instance.RefreshInbox(SteamId); needDataSync = true;
                        }
                    );
                });
            
            // The total footer is drawn after the panel, ending 8 pixels above the confirm button,
            // whose top DrawCartPanel places at content.yMax - RowH.
            if (items.Count > 0)
            {
                int cartTotal = CartManager.BuyCartTotalPrice;
                Rect r = rect.ContractedBy(10f);
                float fy = (r.yMax - RowH - 6f); // Process button's y position
                Rect totalRect = new Rect(r.x, fy - MiniRowH, r.width, 22f);

                var tFooter = new RectDivider(totalRect, 1);
                Text.Font = GameFont.Small; GUI.color = RWMarketColors.SubText;
                Widgets.Label(tFooter.NewCol(totalRect.width * 0.55f, HorizontalJustification.Left), "TradeHub_Cart_Total".Translate());
                GUI.color = RWMarketColors.GoldText; Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(tFooter, $"{cartTotal:N0} ☿"); Text.Anchor = TextAnchor.UpperLeft; GUI.color = Color.white;
            }
        }
        void DrawInboxCart(Rect rect)
        {
            // Receiving changes only the inbox, so only the inbox is refreshed on completion.
            var items = CartManager.ReceiveCart.ToList();
            DrawCartPanel(rect, "TradeHub_Receive_Title", items, ref inboxCartScroll,
                (rowRect, item) => DrawCartRow(rowRect, item, () => CartManager.RemoveFromReceiveCart(item.TradeId), CartProcessor.IsReceiveProcessing),
                CartRowH, "TradeHub_Receive_Empty", "TradeHub_Receive_Button",
                CartProcessor.IsReceiveProcessing, "TradeHub_Receive_Processing",
                () =>
                {
                    log.Clear();
                    CartProcessor.ProcessReceiveCart(SteamId, Find.CurrentMap,
                        onProgress: (item, ok, msg) => log.Add((msg, ok)),
                        onAllDone: (s, f) =>
                        {
                            Messages.Message("TradeHub_Receive_Done".Translate(s, f),
                                s > 0 ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.RejectInput, true);
                            TradeManager.Instance.RefreshInbox(SteamId);
                            needDataSync = true;
                        }
                    );
                });
        }

        void DrawCancelCart(Rect rect)
        {
            // Cart rows come from ListedItems matched by trade id, in listing order; a cart entry
            // whose listing is no longer listed is not drawn but stays in the cart.
            var items = TradeManager.Instance.ListedItems
                .Where(x => CartManager.CancelCart.Any(c => c.TradeId == x.TradeId)).ToList();

            DrawCartPanel(rect, "TradeHub_Cancel_Title", items, ref cancelCartScroll,
                (rowRect, item) => DrawCartRow(rowRect, item, () => CartManager.RemoveFromCancelCart(item.TradeId), CartProcessor.IsCancelProcessing),
                CartRowH, "TradeHub_Cancel_Empty", "TradeHub_Cancel_Button",
                CartProcessor.IsCancelProcessing, "TradeHub_Cancel_Processing",
                () =>
                {
                    // Guard against an empty cart, because the ids below are marked as processing
                    // only for entries that exist.
                    if (CartManager.CancelCart.Count == 0) return;
                    log.Clear();
                    CartProcessor.ProcessCancelCart(SteamId,
                        onProgress: (item, ok, msg) => { log.Add((msg, ok)); TradeManager.Instance.ProcessingItemIds.Remove(item.TradeId); },
                        onAllDone: (s, f) =>
                        {
                            // The cancel cart is emptied only on completion, after every per-item
                            // report.
                            CartManager.ClearCancelCart();
                            Messages.Message("TradeHub_Cancel_Done".Translate(s, f),
                                s > 0 ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.RejectInput, true);
                            TradeManager.Instance.RefreshList();
                            TradeManager.Instance.RefreshInbox(SteamId);
                            needDataSync = true;
                        }
                    );
                    // Every cart id is marked as processing, which hides those listings from My
                    // Listings while the batch runs; the cancel cart itself still draws them
                    // because it reads ListedItems directly.
                    foreach (var item in CartManager.CancelCart.ToList())
                    {
                        TradeManager.Instance.ProcessingItemIds.Add(item.TradeId);
                    }
                });
        }

        // 그리드 그리기
        void DrawGrid(Rect rect)
        {
            // Fixed four-column grid; e.g. a 900-wide rect gives cards (900 - 30) / 4 = 217.5 wide
            // and 270 tall, and 9 listings need ceil(9 / 4) = 3 rows, a view 3 × 280 = 840 tall.
            if (listings == null) return;
            int cols = 4; float padx = 10f; float cardW = (rect.width - padx * (cols - 1)) / cols; float cardH = 270f; int rows = Mathf.CeilToInt(listings.Count / (float)cols);
            Rect viewRect = new Rect(0, 0, rect.width - 16f, rows * (cardH + padx));
            Widgets.BeginScrollView(rect, ref gridScroll, viewRect);
            for (int i = 0; i < listings.Count; i++)
            {
                int x = i % cols; int y = i / cols; Rect cardRect = new Rect(x * (cardW + padx), y * (cardH + padx), cardW, cardH);
                DrawPawnCard(cardRect, listings[i], i);
            }
            Widgets.EndScrollView();
        }
        /// <summary>
        /// Card height is split in tenths: one for the number and price, eight for the body and one
        /// for the action button; the body is split 60/40 with a 10-pixel gap between portrait row
        /// and traits/skills row.
        /// </summary>
        void DrawPawnCard(Rect rect, PawnListingData p, int index)
        {
            bool isInCart = CartManager.IsInBuyCart(p.tradeId);
            Widgets.DrawOptionBackground(rect, Mouse.IsOver(rect));
            float tenth = rect.height / 10f;
            Rect topRow = new Rect(rect.x, rect.y, rect.width, tenth).ContractedBy(4f);
            Rect main = new Rect(rect.x, topRow.yMax, rect.width, tenth * 8f).ContractedBy(4f);
            Rect bottomRow = new Rect(rect.x, main.yMax, rect.width, tenth).ContractedBy(2f);
            var topCols = new RectDivider(topRow, rect.GetHashCode() + 1);
            Text.Font = GameFont.Tiny; GUI.color = RWMarketColors.SubText; Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(topCols.NewCol(60f), $"No.{index + 1}");
            GUI.color = RWMarketColors.GoldText; Text.Anchor = TextAnchor.MiddleRight; Widgets.Label(topCols, $"🪙 {p.price:N0}");
            GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
            float rowGap = 10f;
            Rect topSection = new Rect(main.x, main.y, main.width, main.height * 0.6f - rowGap / 2f); Rect botSection = new Rect(main.x, topSection.yMax + rowGap, main.width, main.height * 0.4f - rowGap / 2f);
            Rect topLeft = new Rect(topSection.x, topSection.y, topSection.width * 0.5f, topSection.height).ContractedBy(2f);
            Rect topRight = new Rect(topLeft.xMax, topSection.y, topSection.width * 0.5f, topSection.height).ContractedBy(2f);
            Rect botLeft = new Rect(botSection.x, botSection.y, botSection.width * 0.5f, botSection.height).ContractedBy(2f);
            Rect botRight = new Rect(botLeft.xMax, botSection.y, botSection.width * 0.5f, botSection.height).ContractedBy(2f);
            // The portrait box is three quarters as wide as it is tall and centred in the top-left
            // quarter; without a decoded texture a dimmed placeholder is drawn.
            float portraitSize = topLeft.height * 0.75f; Rect portraitRect = new Rect(0, 0, portraitSize, topLeft.height) { center = topLeft.center };
            Widgets.DrawBoxSolid(portraitRect, RWMarketColors.PortraitBg); Widgets.DrawBox(portraitRect);
            if (p.portraitTex != null) GUI.DrawTexture(portraitRect.ContractedBy(2f), p.portraitTex);
            else { GUI.color = new Color(0.35f, 0.35f, 0.35f); Widgets.DrawTextureFitted(portraitRect.ContractedBy(2f), Widgets.PlaceholderIconTex, 1f); GUI.color = Color.white; }
            Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Small;
            // Prisoners are tinted red, slaves amber and other statuses grey.
            Color statusColor = p.status == "Prisoner" ? new Color(1f, 0.5f, 0.5f) : p.status == "Slave" ? new Color(0.9f, 0.7f, 0.4f) : Color.gray;
            Widgets.Label(topRight, $"{p.name}\n<size=11>{p.role.Colorize(RWMarketColors.TraitGood)}</size>\n<size=10>({p.status.Colorize(statusColor)})</size>");
            DrawMiniSection(botLeft, "TradeHub_Card_Traits".Translate(), p.traits.Take(2).ToList());
            // The three highest skills are shown, with levels of 12 and above in white and lower
            // ones in grey.
            var cols = p.skills.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).Take(3).Select(kv => $"{kv.Key.Colorize(RWMarketColors.SubText)}  <color={(kv.Value >= 12 ? "white" : "gray")}>{kv.Value}</color>").ToList();
            DrawMiniSection(botRight, "TradeHub_Card_Skills".Translate(), cols); Text.Anchor = TextAnchor.UpperLeft; GUI.color = Color.white;
            // When p.IsInstallable is false the footer lists the required mod ids that match no
            // running mod's lower-cased PackageId, and no buy button is drawn.
            if (!p.IsInstallable)
            {
                // 누락된 모드 이름 파악
                var missingModList = p.requiredMods.Where(id =>
                    !LoadedModManager.RunningMods.Any(m => m.PackageId.ToLowerInvariant() == id)).ToList();
                GUI.color = RWMarketColors.TraitBad; Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Tiny;
                Widgets.Label(bottomRow, ("TradeHub_Card_ModRequired".Translate(string.Join(", ", missingModList))).Truncate(bottomRow.width));
                GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft; Text.Font = GameFont.Small;
            }
            else if (p.seller == SteamId) { GUI.enabled = false; Widgets.ButtonText(bottomRow, "TradeHub_Card_MyListing".Translate()); GUI.enabled = true; } 
            else if (Widgets.ButtonText(bottomRow, isInCart ? "TradeHub_Card_Remove".Translate() : "TradeHub_Card_Buy".Translate()))
            {
                // The cart holds TradeItem objects, so the listing is looked up again by trade id;
                // if it has left ListedItems the click does nothing.
                var item = TradeManager.Instance.ListedItems.FirstOrDefault(x => x.TradeId == p.tradeId);
                if (item != null) { if (isInCart) CartManager.RemoveFromBuyCart(p.tradeId); else CartManager.AddToBuyCart(item); }
            }
            // The invisible card-wide button is skipped while the mouse is over the footer, so a
            // buy click does not also open the detail window.
            if (!Mouse.IsOver(bottomRow)) { if (Widgets.ButtonInvisible(rect, true)) Find.WindowStack.Add(new Window_PawnDetail(p)); }
        }
        /// <summary>
        /// A 14-pixel header followed by lines stepped 16 pixels apart; it leaves the anchor
        /// centred and the font tiny, so callers reset text state afterwards.
        /// </summary>
        static void DrawMiniSection(Rect rect, string header, List<string> lines)
        {
            Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleLeft; GUI.color = Color.gray; Widgets.Label(new Rect(rect.x, rect.y, rect.width, 14f), header);
            GUI.color = Color.white; Text.Anchor = TextAnchor.MiddleCenter; float y = rect.y + 16f;
            foreach (var line in lines) { Widgets.Label(new Rect(rect.x, y, rect.width, 15f), line); y += 16f; }
        }

        // 아이템 마켓
        void DrawMarketItemsFilter(Rect r)
        {
            // The filter tree fills the panel below a title row and edits marketFilter directly;
            // changes take effect on the next frame's list.
            Widgets.DrawMenuSection(r); var inner = r.ContractedBy(8f); Text.Font = GameFont.Small; Widgets.Label(new Rect(inner.x, inner.y, inner.width, MiniRowH), "TradeHub_Filter_Title".Translate());
            ThingFilterUI.DoThingFilterConfigWindow(new Rect(inner.x, inner.y + 28f, inner.width, inner.height - 28f), filterState, marketFilter, null, 8, allowedHotkeyFilters: null, forceHiddenDefs: null, suppressSmallVolume: false, customListing: false, storageFilterMode: false, storageAllowableDefs: null, tmpMap: null);
        }

        /// <summary>
        /// Drawn inside a clip so the rect can be used from zero; GUI.enabled is turned off while a
        /// purchase batch runs and every early return restores it and ends the clip.
        /// </summary>
        void DrawMarketItems(Rect r)
        {
            GUI.BeginClip(r); Rect ir = r.AtZero();
            if (CartProcessor.IsBuyProcessing) GUI.enabled = false;
            if (TradeManager.Instance.IsRefreshingList) { DrawCentered(ir, "TradeHub_Loading_List".Translate()); GUI.enabled = true; GUI.EndClip(); return; }
            // Only listings whose ItemDef resolves to a loaded non-pawn def the filter allows are
            // shown, so bundles and unknown defs do not appear here; entries in the buy cart or
            // being processed are dropped too.
            var src = TradeManager.Instance.ListedItems.Where(x =>
            {
                var def = DefDatabase<ThingDef>.GetNamedSilentFail(x.ItemDef);
                return def is not null && def.category != ThingCategory.Pawn && marketFilter.Allows(def) && !CartManager.IsInBuyCart(x.TradeId) && !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId);
            }).ToList();
            if (src.Count == 0) { DrawCentered(ir, "TradeHub_Empty_Items".Translate()); GUI.enabled = true; if (CartProcessor.IsBuyProcessing) DrawBlockerOverlay(ir, "TradeHub_BuyProcessing".Translate()); GUI.EndClip(); return; }
            // The name column takes the width left after the fixed columns and the scrollbar: 28 +
            // 34 + 50 + 120 + 88 + 16 = 336, so a 400-wide list leaves 64 for names.
            float nw = ir.width - 28f - 34f - 50f - 120f - 88f - 16f;
            DrawSimpleHeader(ir.TopPartPixels(RowH), new (string, float)[]
            {
                ("", 28f), ("", 34f),
                ("TradeHub_Col_Name".Translate().ToString(), nw),
                ("TradeHub_Col_Qty".Translate().ToString(),    50f),
                ("TradeHub_Col_Seller".Translate().ToString(), 120f),
                ("TradeHub_Col_Price".Translate().ToString(),  88f)
            });
            Rect lr = ir.BottomPartPixels(ir.height - RowH); Rect vr = new Rect(0, 0, lr.width - 16f, src.Count * RowH);
            Widgets.BeginScrollView(lr, ref centerScroll, vr);
            for (int i = 0; i < src.Count; i++)
            {
                Rect row = new Rect(0f, i * RowH, vr.width, RowH); if (i % 2 == 1) Widgets.DrawLightHighlight(row); if (Mouse.IsOver(row)) Widgets.DrawHighlight(row);
                var divider = new RectDivider(row.ContractedBy(2f, 0f), i, new Vector2(2f, 0f));
                var chkRect = divider.NewCol(28f);

                // A player's own listing gets a disabled, unticked checkbox with a tooltip instead
                // of a cart toggle.
                bool selfListing = src[i].SellerId == SteamId;
                if (selfListing)
                {
                    GUI.enabled = false;
                    bool dummy = false;
                    Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref dummy, MiniRowH);
                    GUI.enabled = true;
                    TooltipHandler.TipRegion(chkRect, "TradeHub_OwnSeller".Translate());
                }
                else
                {
                    // cur is false for every row shown, as src excludes cart items, so ticking a
                    // box moves the listing into the cart and off this list on the next frame.
                    var cur = CartManager.IsInBuyCart(src[i].TradeId);
                    var chk = cur;
                    Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref chk, MiniRowH);

                    if (chk != cur) { if (chk) CartManager.AddToBuyCart(src[i]); else CartManager.RemoveFromBuyCart(src[i].TradeId); }
                }

                var iconRect = divider.NewCol(34f);
                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(src[i].ItemDef);
                if (def != null)
                    Widgets.ThingIcon(new Rect(iconRect.x + 2f, iconRect.y + 2f, 30f, 30f), def);

                Text.Anchor = TextAnchor.MiddleLeft;
                Widgets.Label(divider.NewCol(nw), src[i].Label.Truncate(nw - 4f));

                string qtyVal = src[i].ItemData?["stackCount"]?.ToObject<int>().ToString("N0") ?? "-";
                Widgets.Label(divider.NewCol(50f), qtyVal);

                // The seller id "SYSTEM" is shown with a translated label; a null seller shows
                // "-".
                string displaySeller = src[i].SellerId == "SYSTEM" ? "TradeHub_SystemSeller".Translate().ToString() : (src[i].SellerId ?? "-");
                Widgets.Label(divider.NewCol(120f), displaySeller.Truncate(116f));
                GUI.color = RWMarketColors.GoldText;
                Widgets.Label(divider, $"{src[i].Price:N0} ☿"); GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
            }
            // The overlay is drawn after GUI.enabled is restored so its dark box and message are
            // drawn at full strength over the disabled list.
            Widgets.EndScrollView(); GUI.enabled = true; if (CartProcessor.IsBuyProcessing) DrawBlockerOverlay(ir, "TradeHub_BuyProcessing".Translate());
            GUI.EndClip();
        }

        // ▼ 보관함 메인 리스트 (Items / Pawns / Rewards 탭)
        void DrawInboxList(Rect r)
        {
            // The inbox is split into three lists by category: a reward ItemDef name puts an entry
            // in Rewards, IsPawnItem puts it in Pawns, and Items gets entries that are neither.
            // Entries being processed are left out of all three.
            GUI.BeginClip(r); Rect ir = r.AtZero();
            if (CartProcessor.IsReceiveProcessing) GUI.enabled = false;
            if (TradeManager.Instance.IsRefreshingInbox) { DrawCentered(ir, "TradeHub_Loading_Inbox".Translate()); GUI.enabled = true; GUI.EndClip(); return; }

            float rightW = 308f;
            Rect mainR = new Rect(0f, 0f, ir.width - rightW - 8f, ir.height);
            Rect rightR = new Rect(ir.width - rightW, 0f, rightW, ir.height);
            Widgets.DrawLineVertical(rightR.x - 4f, 0f, ir.height);

            Rect tabsRect = mainR.TopPartPixels(34f);
            Rect listRect = mainR.BottomPartPixels(mainR.height - 40f);
            
            var tabDiv = new RectDivider(tabsRect, 200, new Vector2(2f, 0f));
            // The first two sub-tabs take a third of the width each and Rewards takes what the
            // divider leaves.
            var itemTabRect = tabDiv.NewCol(tabsRect.width / 3f);
            var pawnTabRect = tabDiv.NewCol(tabsRect.width / 3f);
            Rect rewardTabRect = tabDiv;
            
            if (currentInboxTab == ProfileTab.Items) Widgets.DrawHighlight(itemTabRect); else Widgets.DrawLightHighlight(itemTabRect);
            if (currentInboxTab == ProfileTab.Pawns) Widgets.DrawHighlight(pawnTabRect); else Widgets.DrawLightHighlight(pawnTabRect);
            if (currentInboxTab == ProfileTab.Rewards) Widgets.DrawHighlight(rewardTabRect); else Widgets.DrawLightHighlight(rewardTabRect);

            Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Small;
            Widgets.Label(itemTabRect, "TradeHub_Inbox_Items".Translate());
            Widgets.Label(pawnTabRect, "TradeHub_Inbox_Pawns".Translate());
            Widgets.Label(rewardTabRect, "TradeHub_Inbox_Rewards".Translate());
            Text.Anchor = TextAnchor.UpperLeft;

            // Switching a sub-tab resets only that list's scroll position.
            if (Widgets.ButtonInvisible(itemTabRect)) { currentInboxTab = ProfileTab.Items; inboxItemScroll = Vector2.zero; }
            if (Widgets.ButtonInvisible(pawnTabRect)) { currentInboxTab = ProfileTab.Pawns; inboxPawnScroll = Vector2.zero; }
            if (Widgets.ButtonInvisible(rewardTabRect)) { currentInboxTab = ProfileTab.Rewards; inboxRewardScroll = Vector2.zero; }

            var all = TradeManager.Instance.InboxItems.Where(x => !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId)).ToList();
            var items = all.Where(x => !IsPawnItem(x) && !IsRewardItem(x)).ToList();
            var pawns = all.Where(x => IsPawnItem(x)).ToList();
            var rewards = all.Where(x => IsRewardItem(x)).ToList();

            if (currentInboxTab == ProfileTab.Items) DrawInboxItems(listRect, items);
            else if (currentInboxTab == ProfileTab.Pawns) DrawInboxPawns(listRect, pawns);
            else DrawInboxRewards(listRect, rewards);

            DrawInboxCart(rightR);

            GUI.enabled = true; if (CartProcessor.IsReceiveProcessing) DrawBlockerOverlay(ir, "TradeHub_ReceiveProcessing".Translate());
            GUI.EndClip();
        }

        void DrawInboxItems(Rect rect, List<TradeItem> items)
        {
            // Name width is the remainder after 16 + 28 + 34 + 54 + 4 = 136 pixels of scrollbar,
            // checkbox, icon, quantity and padding.
            if (items.Count == 0) { DrawCentered(rect, "TradeHub_Inbox_EmptyItems".Translate()); return; }
            float nw = rect.width - 16f - 28f - 34f - 54f - 4f;
            DrawSimpleHeader(rect.TopPartPixels(RowH), new (string, float)[] { ("", 28f), ("", 34f), ("TradeHub_Col_Name".Translate().ToString(), nw), ("TradeHub_Col_Qty".Translate().ToString(), 54f) });
            Rect lr = rect.BottomPartPixels(rect.height - RowH); Rect vr = new Rect(0, 0, lr.width - 16f, items.Count * RowH);
            Widgets.BeginScrollView(lr, ref inboxItemScroll, vr);
            for (int i = 0; i < items.Count; i++)
            {
                // Entries whose required mods are not all running get a disabled checkbox, a
                // tooltip listing the missing ids and a red tint, so they cannot enter the receive
                // cart from this list.
                var missingMods = GetMissingModsForItem(items[i]);
                bool installable = missingMods.Count == 0;
                Rect row = new Rect(0f, i * RowH, vr.width, RowH); if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 300, new Vector2(2f, 0f));
                
                var chkRect = divider.NewCol(28f);
                
                if (!installable)
                {
                    GUI.enabled = false;
                    bool dummy = false;
                    Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref dummy, MiniRowH);
                    GUI.enabled = true;
                    TooltipHandler.TipRegion(chkRect, "TradeHub_CannotReceiveMod".Translate(string.Join("\n", missingMods)));
                }
                else
                {
                    var cur = CartManager.IsInReceiveCart(items[i].TradeId);
                    var chk = cur;
                    Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref chk, MiniRowH);
                    if (chk != cur) { if (chk) CartManager.AddToReceiveCart(items[i]); else CartManager.RemoveFromReceiveCart(items[i].TradeId); }
                }

                if (!installable) Widgets.DrawBoxSolid(row, new Color(0.4f, 0.1f, 0.1f, 0.3f));

                var iconRect = divider.NewCol(34f); ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(items[i].ItemDef);
                if (def != null) Widgets.ThingIcon(new Rect(iconRect.x + 2f, iconRect.y + 2f, 30f, 30f), def);

                Text.Anchor = TextAnchor.MiddleLeft;
                string label = items[i].Label;
                string libraryLabel = items[i].ItemData?["label"]?.ToString();
                // When the data carries its own label, the row shows that label in brackets
                // followed by the stackCount and the silver glyph instead of the listing label.
                if (!string.IsNullOrEmpty(libraryLabel))
                    label = $"[{libraryLabel}] {items[i].ItemData?["stackCount"]?.ToObject<int>():N0} ☿";
                Widgets.Label(divider.NewCol(nw), label.Truncate(nw - 4f));
                string qtyVal = items[i].ItemData?["stackCount"]?.ToObject<int>().ToString("N0") ?? "-";
                Widgets.Label(divider, qtyVal);
                Text.Anchor = TextAnchor.UpperLeft;
            }
            Widgets.EndScrollView();
        }

        void DrawInboxPawns(Rect rect, List<TradeItem> pawns)
        {
            if (pawns.Count == 0) { DrawCentered(rect, "TradeHub_Inbox_EmptyPawns".Translate()); return; }
            // Pawn entries reuse the shared four-column card grid with the inbox card drawer.
            DrawPawnCardGrid(rect, pawns, ref inboxPawnScroll, DrawInboxPawnCard);
        }

        void DrawInboxRewards(Rect rect, List<TradeItem> rewards)
        {
            if (rewards.Count == 0) { DrawCentered(rect, "TradeHub_Inbox_EmptyRewards".Translate()); return; }
            // Reward rows have no mod check, so any reward can be ticked into the receive cart;
            // name width is the remainder after 222 fixed pixels.
            float nw = rect.width - 16f - 28f - 34f - 80f - 60f - 4f; 
            DrawSimpleHeader(rect.TopPartPixels(RowH), new (string, float)[] { 
                ("", 28f), ("", 34f), 
                ("TradeHub_Col_Contents".Translate().ToString(), nw), 
                ("TradeHub_Col_Type".Translate().ToString(), 80f), 
                ("", 60f) 
            });
            Rect lr = rect.BottomPartPixels(rect.height - RowH); Rect vr = new Rect(0, 0, lr.width - 16f, rewards.Count * RowH);
            Widgets.BeginScrollView(lr, ref inboxRewardScroll, vr);
            for (int i = 0; i < rewards.Count; i++)
            {
                var r = rewards[i];
                Rect row = new Rect(0f, i * RowH, vr.width, RowH);
                if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                if (Mouse.IsOver(row)) Widgets.DrawHighlight(row);
                var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 400, new Vector2(2f, 0f));
                
                var chkRect = divider.NewCol(28f);
                var cur = CartManager.IsInReceiveCart(r.TradeId);
                var chk = cur;
                Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref chk, MiniRowH);
                if (chk != cur) { if (chk) CartManager.AddToReceiveCart(r); else CartManager.RemoveFromReceiveCart(r.TradeId); }

                var iconRect = divider.NewCol(34f);
                // The icon is the first inner item's def for a Bundle and falls back to silver
                // otherwise, including when that def is not loaded.
                ThingDef previewDef = null;
                if (r.ItemData?["type"]?.ToString() == "Bundle")
                {
                    string innerDef = r.ItemData?["items"]?.FirstOrDefault()?["defName"]?.ToString();
                    if (!string.IsNullOrEmpty(innerDef)) previewDef = DefDatabase<ThingDef>.GetNamedSilentFail(innerDef);
                }
                if (previewDef == null) previewDef = ThingDefOf.Silver;
                Widgets.ThingIcon(new Rect(iconRect.x + 2f, iconRect.y + 2f, 30f, 30f), previewDef);

                Text.Anchor = TextAnchor.MiddleLeft;
                string label = r.ContentSummary;
                var labelRect = divider.NewCol(nw);
                Widgets.Label(labelRect, label.Truncate(nw - 4f));
                TooltipHandler.TipRegion(labelRect, label);

                var typeRect = divider.NewCol(80f);
                string typeName;
                Color typeColor;
                // FulfilledItems and CancelRefund have their own labels and colours; every other
                // reward ItemDef, such as ItemReward, is shown as a barter.
                switch (r.ItemDef)
                {
                    case "FulfilledItems": typeName = "TradeHub_Inbox_RewardFulfill".Translate(); typeColor = new Color(0.4f, 0.8f, 0.4f); break;
                    case "CancelRefund": typeName = "TradeHub_Inbox_RewardRefund".Translate(); typeColor = new Color(0.5f, 0.6f, 0.9f); break;
                    default: typeName = "TradeHub_Inbox_RewardBarter".Translate(); typeColor = new Color(0.8f, 0.7f, 0.3f); break;
                }
                GUI.color = typeColor;
                Widgets.Label(typeRect, typeName);
                GUI.color = Color.white;

                Rect btnDiv = divider;
                var detailRect = new Rect(btnDiv.x + 2f, btnDiv.y + (btnDiv.height - 22f) / 2f, 56f, 22f);
                if (Widgets.ButtonText(detailRect, "TradeHub_Inbox_Detail".Translate())) Find.WindowStack.Add(new Window_RewardDetail(r));
                Text.Anchor = TextAnchor.UpperLeft;
            }
            Widgets.EndScrollView();
        }

        // Pawn 카드 그리드
        static void DrawPawnCardGrid<T>(Rect rect, List<T> items, ref Vector2 scroll, Action<Rect, T, int> drawCard)
        {
            // Unlike DrawGrid this subtracts the scrollbar before splitting, e.g. 900 wide gives
            // (900 - 16 - 30) / 4 = 213.5 per card; drawCard receives the index for the "No."
            // label.
            const int cols = 4; float pad = 10f;
            float cardW = (rect.width - 16f - pad * (cols - 1)) / cols; float cardH = 270f;
            int rows = Mathf.CeilToInt(items.Count / (float)cols);
            Rect viewRect = new Rect(0, 0, rect.width - 16f, rows * (cardH + pad));
            Widgets.BeginScrollView(rect, ref scroll, viewRect);
            for (int i = 0; i < items.Count; i++)
            {
                int x = i % cols; int y = i / cols;
                Rect cardRect = new Rect(x * (cardW + pad), y * (cardH + pad), cardW, cardH);
                drawCard(cardRect, items[i], i);
            }
            Widgets.EndScrollView();
        }

        /// <summary>
        /// The receive card rebuilds its display record from the item JSON on each draw and uses
        /// the shell for the shared layout, then adds its own header warning and footer button.
        /// </summary>
        void DrawInboxPawnCard(Rect rect, TradeItem item, int index)
        {
            bool inCart = CartManager.IsInReceiveCart(item.TradeId);
            Widgets.DrawOptionBackground(rect, Mouse.IsOver(rect));
            var p = CreatePawnListingData(item.TradeId, item.Label, item.ItemData, item.Price, item.SellerId, item.Portrait);
            DrawPawnCardShell(rect, p, index, out Rect footerRect, out Rect headerRect);

            // Footer: Action Button
            var missingMods = GetMissingModsForItem(item);
            bool installable = missingMods.Count == 0;

            // With missing mods the header shows a warning with the mod ids in its tooltip and the
            // footer shows a label instead of a receive button.
            if (!installable)
            {
                GUI.color = RWMarketColors.TraitBad;
                Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(headerRect, "TradeHub_Card_ModMissing".Translate());
                TooltipHandler.TipRegion(headerRect, "TradeHub_ModMissingTooltip".Translate(string.Join("\n", missingMods)));
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;

                GUI.color = RWMarketColors.TraitBad;
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(footerRect, "TradeHub_Card_CannotReceive".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
            }
            else
            {
                string btnLabel = inCart ? "TradeHub_Card_ReceiveCancel".Translate() : "TradeHub_Card_Receive".Translate();
                if (inCart) GUI.color = RWMarketColors.ConfirmGreen;
                if (Widgets.ButtonText(footerRect, btnLabel))
                {
                    if (inCart) CartManager.RemoveFromReceiveCart(item.TradeId);
                    else CartManager.AddToReceiveCart(item);
                }
                GUI.color = Color.white;
            }

            // isInbox is set only on the record passed to the detail window opened from here.
            if (!Mouse.IsOver(footerRect)) { if (Widgets.ButtonInvisible(rect, true)) { p.isInbox = true; Find.WindowStack.Add(new Window_PawnDetail(p)); } }
        }

        // 상점 스타일 카드 셸 그리기
        static void DrawPawnCardShell(Rect rect, PawnListingData p, int index, out Rect footerRect, out Rect headerRect)
        {
            // Same tenth-based layout as DrawPawnCard but with an 8-pixel body gap; it returns the
            // header and footer rects so each caller can draw its own status text and button
            // there.
            float tenth = rect.height / 10f;
            headerRect = new Rect(rect.x, rect.y, rect.width, tenth).ContractedBy(4f);
            Rect main = new Rect(rect.x, headerRect.yMax, rect.width, tenth * 8f).ContractedBy(4f);
            footerRect = new Rect(rect.x, main.yMax, rect.width, tenth).ContractedBy(2f);

            // Header
            var headerDiv = new RectDivider(headerRect, rect.GetHashCode() + 100);
            Text.Font = GameFont.Tiny; GUI.color = RWMarketColors.SubText; Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(headerDiv.NewCol(60f), $"No.{index + 1}");
            GUI.color = RWMarketColors.GoldText; Text.Anchor = TextAnchor.MiddleRight; Widgets.Label(headerDiv, $"🪙 {p.price:N0}");
            GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;

            // Main Body
            float rowGap = 8f;
            Rect topRow = new Rect(main.x, main.y, main.width, main.height * 0.6f - rowGap / 2f); Rect botRow = new Rect(main.x, topRow.yMax + rowGap, main.width, main.height * 0.4f - rowGap / 2f);
            Rect topLeft = new Rect(topRow.x, topRow.y, topRow.width * 0.5f, topRow.height).ContractedBy(2f);
            Rect topRight = new Rect(topLeft.xMax, topRow.y, topRow.width * 0.5f, topRow.height).ContractedBy(2f);
            Rect botLeft = new Rect(botRow.x, botRow.y, botRow.width * 0.5f, botRow.height).ContractedBy(2f);
            Rect botRight = new Rect(botLeft.xMax, botRow.y, botRow.width * 0.5f, botRow.height).ContractedBy(2f);
            
            // Portrait
            float ps = topLeft.height * 0.75f;
            Rect portrait = new Rect(0, 0, ps, topLeft.height) { center = topLeft.center };
            Widgets.DrawBoxSolid(portrait, RWMarketColors.PortraitBg); Widgets.DrawBox(portrait);
            if (p.portraitTex != null) GUI.DrawTexture(portrait.ContractedBy(2f), p.portraitTex);
            else { GUI.color = new Color(0.35f, 0.35f, 0.35f); Widgets.DrawTextureFitted(portrait.ContractedBy(2f), Widgets.PlaceholderIconTex, 1f); GUI.color = Color.white; }
            
            Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Small;
            Color statusColor = p.status == "Prisoner" ? new Color(1f, 0.5f, 0.5f) : p.status == "Slave" ? new Color(0.9f, 0.7f, 0.4f) : Color.gray;
            Widgets.Label(topRight, $"{p.name}\n<size=11>{p.role.Colorize(RWMarketColors.TraitGood)}</size>\n<size=10>({p.status.Colorize(statusColor)})</size>");
            
            DrawMiniSection(botLeft, "TradeHub_Card_Traits".Translate(), p.traits.Take(2).ToList());
            var cols = p.skills.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).Take(3).Select(kv => $"{kv.Key.Colorize(RWMarketColors.SubText)}  <color={(kv.Value >= 12 ? "white" : "gray")}>{kv.Value}</color>").ToList();
            DrawMiniSection(botRight, "TradeHub_Card_Skills".Translate(), cols);
            Text.Anchor = TextAnchor.UpperLeft; GUI.color = Color.white;
        }

        // ▼ 내가 올린 목록 메인 리스트
        void DrawMyListings(Rect r)
        {
            // Shows only this player's listings that are not being processed, split into pawns and
            // everything else, with the cancel cart on the right.
            GUI.BeginClip(r); Rect ir = r.AtZero();
            if (CartProcessor.IsCancelProcessing) GUI.enabled = false;
            if (TradeManager.Instance.IsRefreshingList) { DrawCentered(ir, "TradeHub_Loading_List".Translate()); GUI.enabled = true; GUI.EndClip(); return; }

            float rightW = 308f;
            Rect mainR = new Rect(0f, 0f, ir.width - rightW - 8f, ir.height);
            Rect rightR = new Rect(ir.width - rightW, 0f, rightW, ir.height);
            Widgets.DrawLineVertical(rightR.x - 4f, 0f, ir.height);

            Rect tabsRect = mainR.TopPartPixels(34f);
            Rect listRect = mainR.BottomPartPixels(mainR.height - 40f);
            
            var tabDiv = new RectDivider(tabsRect, 500, new Vector2(2f, 0f));
            // Two sub-tabs: items take half the width and pawns the remainder.
            var itemTabRect = tabDiv.NewCol(tabsRect.width / 2f);
            Rect pawnTabRect = tabDiv;
            
            if (currentMyListingsTab == ProfileTab.Items) Widgets.DrawHighlight(itemTabRect); else Widgets.DrawLightHighlight(itemTabRect);
            if (currentMyListingsTab == ProfileTab.Pawns) Widgets.DrawHighlight(pawnTabRect); else Widgets.DrawLightHighlight(pawnTabRect);

            Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Small;
            Widgets.Label(itemTabRect, "TradeHub_MyListings_Items".Translate());
            Widgets.Label(pawnTabRect, "TradeHub_MyListings_Pawns".Translate());
            Text.Anchor = TextAnchor.UpperLeft;

            if (Widgets.ButtonInvisible(itemTabRect)) { currentMyListingsTab = ProfileTab.Items; myListingsItemScroll = Vector2.zero; }
            if (Widgets.ButtonInvisible(pawnTabRect)) { currentMyListingsTab = ProfileTab.Pawns; myListingsPawnScroll = Vector2.zero; }

            var mine = TradeManager.Instance.ListedItems.Where(x => x.SellerId == SteamId && !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId)).ToList();
            var rawItems = mine.Where(x => !IsPawnItem(x)).ToList();
            var rawPawns = mine.Where(x => IsPawnItem(x)).ToList();

            if (currentMyListingsTab == ProfileTab.Items) DrawMyListingsItems(listRect, rawItems);
            else DrawMyListingsPawns(listRect, rawPawns);

            DrawCancelCart(rightR);

            GUI.enabled = true; if (CartProcessor.IsCancelProcessing) DrawBlockerOverlay(ir, "TradeHub_Cancel_Processing2".Translate());
            GUI.EndClip();
        }

        // 내 목록 하위: 폰 리스트
        void DrawMyListingsPawns(Rect rect, List<TradeItem> pawns)
        {
            // Recall cards use the shared grid and shell; the cancel cart is filled from their
            // buttons.
            if (pawns.Count == 0) { DrawCentered(rect, "TradeHub_MyListings_EmptyPawns".Translate()); return; }
            DrawPawnCardGrid(rect, pawns, ref myListingsPawnScroll, DrawMyListingsPawnCard);
        }

        void DrawMyListingsPawnCard(Rect rect, TradeItem item, int index)
        {
            bool inCart = CartManager.IsInCancelCart(item.TradeId);
            Widgets.DrawOptionBackground(rect, Mouse.IsOver(rect));
            var p = CreatePawnListingData(item.TradeId, item.Label, item.ItemData, item.Price, item.SellerId, item.Portrait);
            DrawPawnCardShell(rect, p, index, out Rect footerRect, out Rect headerRect); // Sets headerRect/footerRect

            string btnLabel = inCart ? "TradeHub_Card_RecallCancel".Translate() : "TradeHub_Card_Recall".Translate();
            // A card already in the cancel cart gets a red button tint and the button takes it
            // back out.
            if (inCart) GUI.color = new Color(0.8f, 0.4f, 0.4f, 1f);
            if (Widgets.ButtonText(footerRect, btnLabel))
            {
                if (inCart) CartManager.RemoveFromCancelCart(item.TradeId);
                else CartManager.AddToCancelCart(item);
            }
            GUI.color = Color.white;

            if (!Mouse.IsOver(footerRect)) { if (Widgets.ButtonInvisible(rect, true)) Find.WindowStack.Add(new Window_PawnDetail(p)); }
        }

        // 내 목록 하위: 물건 리스트
        void DrawMyListingsItems(Rect rect, List<TradeItem> items)
        {
            if (items.Count == 0) { DrawCentered(rect, "TradeHub_MyListings_EmptyItems".Translate()); return; }
            // Name width is the remainder after 16 + 28 + 34 + 54 + 80 + 4 = 216 fixed pixels.
            float nw = rect.width - 16f - 28f - 34f - 54f - 80f - 4f;
            DrawSimpleHeader(rect.TopPartPixels(RowH), new (string, float)[] { ("", 28f), ("", 34f), ("TradeHub_Col_Name".Translate().ToString(), nw), ("TradeHub_Col_Qty".Translate().ToString(), 54f), ("TradeHub_Col_Price".Translate().ToString(), 80f) });
            Rect lr = rect.BottomPartPixels(rect.height - RowH); Rect vr = new Rect(0, 0, lr.width - 16f, items.Count * RowH);
            Widgets.BeginScrollView(lr, ref myListingsItemScroll, vr);
            for (int i = 0; i < items.Count; i++)
            {
                Rect row = new Rect(0f, i * RowH, vr.width, RowH); 
                if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                
                var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 600, new Vector2(2f, 0f));
                var chkRect = divider.NewCol(28f);

                // The tick state mirrors cancel-cart membership each frame, so a change here adds
                // or removes the listing from the cart at once.
                var cur = CartManager.IsInCancelCart(items[i].TradeId);
                var chk = cur;
                Widgets.Checkbox(new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f), ref chk, MiniRowH);
                if (chk != cur) { if (chk) CartManager.AddToCancelCart(items[i]); else CartManager.RemoveFromCancelCart(items[i].TradeId); }

                var iconRect = divider.NewCol(34f); 
                ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(items[i].ItemDef);
                if (def != null) Widgets.ThingIcon(new Rect(iconRect.x + 2f, iconRect.y + 2f, 30f, 30f), def);

                Text.Anchor = TextAnchor.MiddleLeft;
                Widgets.Label(divider.NewCol(nw), items[i].Label.Truncate(nw - 4f));
                
                string qtyVal = items[i].ItemData?["stackCount"]?.ToObject<int>().ToString("N0") ?? "-";
                Widgets.Label(divider.NewCol(54f), qtyVal);

                GUI.color = RWMarketColors.GoldText;
                Widgets.Label(divider, $"{items[i].Price:N0} ☿");
                GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
            }
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Items show the local item list with the item queue; Pawns show the local pawn list with
        /// the pawn queue. Switching resets centerScroll, which the Gear list and both local lists
        /// also use, and the shared rightScroll.
        /// </summary>
        void DrawProfile(Rect center, Rect right)
        {
            Rect header = center.TopPartPixels(34f);
            Rect list = center.BottomPartPixels(center.height - 40f);
            var div = new RectDivider(header, 700, new Vector2(2f, 0f));
            Rect itemTab = div.NewCol(header.width / 2f);
            Rect pawnTab = div; // remainder
            if (currentProfileTab == ProfileTab.Items) Widgets.DrawHighlight(itemTab); else Widgets.DrawLightHighlight(itemTab);
            if (currentProfileTab == ProfileTab.Pawns) Widgets.DrawHighlight(pawnTab); else Widgets.DrawLightHighlight(pawnTab);
            Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Small;
            Widgets.Label(itemTab, "TradeHub_Profile_Items".Translate()); Widgets.Label(pawnTab, "TradeHub_Profile_Pawns".Translate()); Text.Anchor = TextAnchor.UpperLeft;
            if (Widgets.ButtonInvisible(itemTab)) { currentProfileTab = ProfileTab.Items; centerScroll = rightScroll = Vector2.zero; }
            if (Widgets.ButtonInvisible(pawnTab)) { currentProfileTab = ProfileTab.Pawns; centerScroll = rightScroll = Vector2.zero; }
            if (currentProfileTab == ProfileTab.Items) { DrawItemList(list); DrawItemRegQueue(right); } else { DrawPawnList(list); DrawPawnRegQueue(right); }
        }

        /// <summary>
        /// Order of checks sets the category: colony mechs first, then animals, prisoners and
        /// slaves, and everyone else is a colonist.
        /// </summary>
        static string GetPawnCategory(Pawn p) { if (p.IsColonyMech) return "TradeHub_PawnCat_Mech".Translate(); if (p.RaceProps.Animal) return "TradeHub_PawnCat_Animal".Translate(); if (p.IsPrisoner) return "TradeHub_PawnCat_Prisoner".Translate(); if (p.IsSlave) return "TradeHub_PawnCat_Slave".Translate(); return "TradeHub_PawnCat_Colonist".Translate(); }
        /// <summary>
        /// Ordering compares against the same translated labels GetPawnCategory returns, since
        /// groups are keyed by those labels; an unmatched label sorts last with 5.
        /// </summary>
        static int GetCategoryOrder(string cat) { if (cat == (string)"TradeHub_PawnCat_Colonist".Translate()) return 0; if (cat == (string)"TradeHub_PawnCat_Slave".Translate()) return 1;  if (cat == (string)"TradeHub_PawnCat_Prisoner".Translate()) return 2; if (cat == (string)"TradeHub_PawnCat_Animal".Translate()) return 3; if (cat == (string)"TradeHub_PawnCat_Mech".Translate()) return 4; return 5; }

        /// <summary>
        /// Search matches the def label case-insensitively; the name column is the remainder after
        /// 16 + 34 + 54 + 80 + 76 + 4 = 264 fixed pixels.
        /// </summary>
        void DrawItemList(Rect r)
        {
            GUI.BeginClip(r); Rect rr = r.AtZero(); 
            if (itemRegProcessing) GUI.enabled = false;
            
            Rect searchRect = rr.TopPartPixels(28f); itemSearch = Widgets.TextField(searchRect, itemSearch);
            Rect listArea = rr.BottomPartPixels(rr.height - 30f);
            var src = string.IsNullOrEmpty(itemSearch) ? localItems : localItems.Where(e => e.Def.LabelCap.ToString().IndexOf(itemSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (src.Count == 0) { DrawCentered(listArea, "TradeHub_Empty_Items".Translate()); }
            else
            {
                float nw = listArea.width - 16f - 34f - 54f - 80f - 76f - 4f;
                DrawSimpleHeader(listArea.TopPartPixels(RowH), new (string, float)[] { 
                    ("", 34f), ("TradeHub_Col_Name".Translate().ToString(), nw), ("TradeHub_Col_Qty".Translate().ToString(), 54f), ("TradeHub_Col_Select".Translate().ToString(), 80f), ("TradeHub_Col_MarketVal".Translate().ToString(), 76f) });
                Rect lr = listArea.BottomPartPixels(listArea.height - RowH); Rect vr = new Rect(0, 0, lr.width - 16f, src.Count * RowH);
                Widgets.BeginScrollView(lr, ref centerScroll, vr);
                for (int i = 0; i < src.Count; i++)
                {
                    var e = src[i]; Rect row = new Rect(0f, i * RowH, vr.width, RowH); if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                    var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 800, new Vector2(2f, 0f));
                    var iconRect = divider.NewCol(34f);
                    Widgets.ThingIcon(new Rect(iconRect.x + 2f, iconRect.y + 2f, 30f, 30f), e.AnyThing);
                    
                    Text.Anchor = TextAnchor.MiddleLeft;
                    // Names and the market value come from the first stack (AnyThing), falling
                    // back to the def label when there is none.
                    string displayName = e.AnyThing?.LabelCap ?? e.Def.LabelCap;
                    Widgets.Label(divider.NewCol(nw), displayName.Truncate(nw - 4f));
                    
                    Widgets.Label(divider.NewCol(54f), e.TotalCount.ToString("N0"));

                    // 수량 조작기
                    var ctrlRect = divider.NewCol(80f); var minusRect = new Rect(ctrlRect.x, ctrlRect.y + (ctrlRect.height - 22f) / 2f, 20f, 22f); 
                    // The - and + buttons and the text field all feed RegisterCount, which is kept
                    // between 0 and TotalCount; an entry with a count above zero appears in the
                    // item queue on the right.
                    var fieldRect = new Rect(ctrlRect.x + 22f, ctrlRect.y + (ctrlRect.height - 22f) / 2f, 34f, 22f); 
                    var plusRect = new Rect(ctrlRect.x + 58f, ctrlRect.y + (ctrlRect.height - 22f) / 2f, 20f, 22f);
                    // Button presses rewrite the text buffer; typed text does not, so with
                    // TotalCount 50 typing 999 leaves "999" in the field while RegisterCount
                    // becomes 50, and non-numeric text leaves the count unchanged.
                    if (Widgets.ButtonText(minusRect, "-")) { e.RegisterCount = Mathf.Max(0, e.RegisterCount - 1); e.RegisterCountBuf = e.RegisterCount.ToString(); }
                    e.RegisterCountBuf = Widgets.TextField(fieldRect, e.RegisterCountBuf);
                    if (int.TryParse(e.RegisterCountBuf, out var v)) e.RegisterCount = Mathf.Clamp(v, 0, e.TotalCount);
                    if (Widgets.ButtonText(plusRect, "+")) { e.RegisterCount = Mathf.Min(e.TotalCount, e.RegisterCount + 1); e.RegisterCountBuf = e.RegisterCount.ToString(); }

                    GUI.color = RWMarketColors.GoldText;
                    // Market value of one unit of the first stack, not the whole group.
                    Widgets.Label(divider, $"{((e.AnyThing?.MarketValue ?? 0f)):N0}☿"); 
                    GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
                }
                Widgets.EndScrollView();
            }
            GUI.enabled = true; if (itemRegProcessing) DrawBlockerOverlay(r.AtZero(), "TradeHub_Register_Processing".Translate()); GUI.EndClip();
        }

        /// <summary>
        /// The queue is recomputed each frame from localItems with a count above zero; the price
        /// editor multiplies the unit value by that count, and the footer shows the last status
        /// line above the register button.
        /// </summary>
        void DrawItemRegQueue(Rect r)
        {
            DrawRightTitle(r.TopPartPixels(MiniRowH), "TradeHub_Queue_Items".Translate());
            var area = r.BottomPartPixels(r.height - MiniRowH - 2f);
            if (itemRegProcessing) GUI.enabled = false;
            // 푸터 수동 위치 계산
            Rect listRect = area.TopPartPixels(area.height - RowH - 4f);
            Rect footer = area.BottomPartPixels(RowH);
            var q = localItems.Where(e => e.RegisterCount > 0).ToList();
            if (q.Count == 0) DrawCentered(listRect, "TradeHub_Queue_HintItems".Translate());
            else
            {
                // Name width is the remainder after 16 + 34 + 44 + 140 + 4 = 238 fixed pixels.
                float nw = listRect.width - 16f - 34f - 44f - 140f - 4f;
                DrawRightHeader(listRect.TopPartPixels(26f), new (string, float)[] { 
                    ("", 34f), ("TradeHub_Col_Name".Translate().ToString(), nw), ("TradeHub_Col_Qty".Translate().ToString(), 44f), ("TradeHub_Col_PriceSet".Translate().ToString(), 140f) });
                Rect lr = listRect.BottomPartPixels(listRect.height - MiniRowH - 2f); Rect vr = new Rect(0, 0, lr.width - 16f, q.Count * RowH);
                Widgets.BeginScrollView(lr, ref rightScroll, vr);
                for (int i = 0; i < q.Count; i++)
                {
                    var e = q[i]; Rect row = new Rect(0f, i * RowH, vr.width, RowH); if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                    var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 900, new Vector2(2f, 0f));
                    Widgets.ThingIcon(divider.NewCol(34f).ContractedBy(2f), e.AnyThing);
                    Text.Anchor = TextAnchor.MiddleLeft; Widgets.Label(divider.NewCol(nw), e.AnyThing.LabelCap.Truncate(nw - 4f));
                    Widgets.Label(divider.NewCol(44f), $"x{e.RegisterCount}"); 
                    DrawPriceEditor(divider, ref e.PricePct, ref e.EditPriceMode, e.AnyThing?.MarketValue ?? 0f, e.RegisterCount);
                    Text.Anchor = TextAnchor.UpperLeft;
                }
                Widgets.EndScrollView();
            }
            GUI.enabled = true;
            Rect statusRect = new Rect(footer.x + 4f, footer.y + 2f, footer.width - 8f, footer.height * 0.45f - 1f);
            Rect surfaceRect = new Rect(footer.x + 4f, footer.y + 2f, footer.width - 8f, footer.height - 4f);
            // A status line takes the top of the footer, so the button then keeps to the part below it.
            if (!string.IsNullOrEmpty(itemRegStatus)) { surfaceRect = new Rect(surfaceRect.x, statusRect.yMax + 1f, surfaceRect.width, surfaceRect.yMax - statusRect.yMax - 1f); GUI.color = itemRegOk ? RWMarketColors.TraitGood : RWMarketColors.TraitBad; Text.Font = GameFont.Tiny; Text.Anchor = TextAnchor.MiddleLeft; Widgets.Label(statusRect, itemRegStatus.Truncate(statusRect.width)); GUI.color = Color.white; Text.Font = GameFont.Small; Text.Anchor = TextAnchor.UpperLeft; }
            // While the queue runs the button is replaced by a yellow label so the queue cannot be
            // started twice.
            if (itemRegProcessing) { GUI.color = Color.yellow; Text.Anchor = TextAnchor.MiddleCenter; Widgets.Label(surfaceRect, "TradeHub_Register_Processing".Translate()); GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft; }
            else if (Widgets.ButtonText(surfaceRect, "TradeHub_Register_Items".Translate())) TryRegisterItems(q);
        }

        void DrawPawnRegQueue(Rect r)
        {
            DrawRightTitle(r.TopPartPixels(MiniRowH), "TradeHub_Queue_Pawns".Translate());
            var area = r.BottomPartPixels(r.height - MiniRowH - 2f);
            if (pawnRegProcessing) GUI.enabled = false;
            // 푸터 수동 위치 계산
            Rect listRect = area.TopPartPixels(area.height - RowH - 4f);
            Rect footer = area.BottomPartPixels(RowH);
            // Works on a copy because ProcessNextPawn removes pawns from selectedPawns as they are
            // registered.
            var q = selectedPawns.ToList();
            if (q.Count == 0) DrawCentered(listRect, "TradeHub_Queue_HintPawns".Translate());
            else
            {
                // Name width is the remainder after 16 + 34 + 26 + 54 + 140 + 4 = 270 fixed
                // pixels.
                float nw = listRect.width - 16f - 34f - 26f - 54f - 140f - 4f;
                DrawRightHeader(listRect.TopPartPixels(26f), new (string, float)[] { 
                    ("", 34f), ("TradeHub_Col_Name".Translate().ToString(), nw), ("", 26f), ("TradeHub_Col_Status".Translate().ToString(), 54f), ("TradeHub_Col_PriceSet".Translate().ToString(), 140f) });
                Rect lr = listRect.BottomPartPixels(listRect.height - MiniRowH - 2f); Rect vr = new Rect(0, 0, lr.width - 16f, q.Count * RowH);
                Widgets.BeginScrollView(lr, ref rightScroll, vr);
                for (int i = 0; i < q.Count; i++)
                {
                    var p = q[i]; Rect row = new Rect(0f, i * RowH, vr.width, RowH); if (i % 2 == 1) Widgets.DrawLightHighlight(row);
                    var divider = new RectDivider(row.ContractedBy(2f, 0f), i + 1000, new Vector2(2f, 0f));
                    var iconRect = divider.NewCol(34f);
                    if (p.RaceProps.Humanlike) GUI.DrawTexture(iconRect, PortraitsCache.Get(p, new Vector2(34f, 34f), Rot4.South));
                    else Widgets.ThingIcon(iconRect.ContractedBy(2f), p);
                    
                    Text.Anchor = TextAnchor.MiddleLeft;
                    Widgets.Label(divider.NewCol(nw), (p.Name?.ToStringShort ?? p.def.label).Truncate(nw - 4f));
                    
                    var infoRect = divider.NewCol(26f);
                    if (Widgets.ButtonImage(new Rect(infoRect.x + 2f, infoRect.y + (infoRect.height - MiniRowH) / 2f, MiniRowH, MiniRowH), TexButton.Info))
                    {
                        // The info button serializes the live pawn and shows it through the same
                        // record builder as a listing, with "LOCAL" as the trade id.
                        JObject data = ThingSerializer.Serialize(p);
                        PawnListingData detail = CreatePawnListingData("LOCAL", p.LabelCap, data, (int)p.MarketValue, SteamId, ThingSerializer.GetPawnPortraitBase64(p));
                        Find.WindowStack.Add(new Window_PawnDetail(detail));
                    }
                    Widgets.Label(divider.NewCol(54f), GetPawnCategory(p));
                    // Defaults are added the first time a pawn is shown; values are copied to
                    // locals because dictionary entries cannot be passed by ref, then written
                    // back.
                    if (!pawnPricePct.ContainsKey(p)) pawnPricePct[p] = 100;
                    if (!pawnPriceEditMode.ContainsKey(p)) pawnPriceEditMode[p] = false;
                    var pct = pawnPricePct[p]; bool em = pawnPriceEditMode[p];
                    DrawPriceEditor(divider, ref pct, ref em, p.MarketValue);
                    pawnPricePct[p] = pct; pawnPriceEditMode[p] = em; Text.Anchor = TextAnchor.UpperLeft;
                }
                Widgets.EndScrollView();
            }
            GUI.enabled = true;
            Rect surfaceRect = new Rect(footer.x + 4f, footer.y + 2f, footer.width - 8f, footer.height - 4f);
            if (pawnRegProcessing) { GUI.color = Color.yellow; Text.Anchor = TextAnchor.MiddleCenter; Widgets.Label(surfaceRect, "TradeHub_Register_Processing".Translate()); GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft; }
            else if (Widgets.ButtonText(surfaceRect, "TradeHub_Register_Pawns".Translate())) TryRegisterPawns(q);
        }

        void DrawPawnList(Rect r)
        {
            GUI.BeginClip(r); Rect rr = r.AtZero();
            if (pawnRegProcessing) GUI.enabled = false;
            // Search matches the full name, or the def label for unnamed pawns,
            // case-insensitively.
            Rect searchRect = rr.TopPartPixels(28f); pawnSearch = Widgets.TextField(searchRect, pawnSearch);
            Rect listArea = rr.BottomPartPixels(rr.height - 30f);  
            var src = string.IsNullOrEmpty(pawnSearch) ? localPawns : localPawns.Where(p => (p.Name?.ToStringFull ?? p.def.label).IndexOf(pawnSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (src.Count == 0) { DrawCentered(listArea, "TradeHub_Empty_Pawns".Translate()); }
            else
            {
                DrawSimpleHeader(listArea.TopPartPixels(RowH), new (string, float)[] { ("", RowH), ("TradeHub_Col_Name".Translate().ToString(), 114f), ("", 26f), ("TradeHub_Col_Status".Translate().ToString(), 58f), ("TradeHub_Col_Age".Translate().ToString(), 40f), ("TradeHub_Col_MarketVal".Translate().ToString(), 76f), ("TradeHub_Col_Select".Translate().ToString(), 28f) });
                Rect lr = listArea.BottomPartPixels(listArea.height - RowH);
                // Pawns are grouped by category label and groups sorted by GetCategoryOrder; the
                // view height is one 24-pixel heading per group plus one RowH row per pawn, e.g. 2
                // groups and 5 pawns give 48 + 180 = 228.
                var grouped = src.GroupBy(GetPawnCategory).OrderBy(g => GetCategoryOrder(g.Key)).ToList();
                float rowH = MiniRowH;
                float totalH = grouped.Count * rowH + src.Count * RowH;
                Rect vr = new Rect(0, 0, lr.width - 16f, totalH);
                Widgets.BeginScrollView(lr, ref centerScroll, vr);
                float yPos = 0f;
                foreach (var group in grouped)
                {
                    GUI.color = RWMarketColors.SubText; Text.Anchor = TextAnchor.LowerLeft; Text.Font = GameFont.Tiny;
                    Widgets.Label(new Rect(4f, yPos, vr.width, rowH), $"━━━ {group.Key} ━━━");
                    GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft; Text.Font = GameFont.Small;
                    yPos += rowH;
                    int idx = 0;
                    foreach (var p in group)
                    {
                        Rect row = new Rect(0f, yPos, vr.width, RowH);
                        // Alternate shading restarts at each group heading.
                        if (idx % 2 == 1) Widgets.DrawLightHighlight(row);
                        var divider = new RectDivider(row.ContractedBy(2f, 0f), idx + 1100, new Vector2(2f, 0f));
                        var iconRect = divider.NewCol(RowH);
                        if (p.RaceProps.Humanlike) GUI.DrawTexture(iconRect, PortraitsCache.Get(p, new Vector2(34f, 34f), Rot4.South));
                        else Widgets.ThingIcon(iconRect.ContractedBy(2f), p);
                        
                        Text.Anchor = TextAnchor.MiddleLeft;
                        Widgets.Label(divider.NewCol(114f), (p.Name?.ToStringShort ?? p.def.label).Truncate(110f));
                        
                        var infoRect = divider.NewCol(26f);
                        if (Widgets.ButtonImage(new Rect(infoRect.x + 2f, infoRect.y + (infoRect.height - MiniRowH) / 2f, MiniRowH, MiniRowH), TexButton.Info))
                        {
                            JObject data = ThingSerializer.Serialize(p);
                            PawnListingData detail = CreatePawnListingData("LOCAL", p.LabelCap, data, (int)p.MarketValue, SteamId, ThingSerializer.GetPawnPortraitBase64(p));
                            Find.WindowStack.Add(new Window_PawnDetail(detail));
                        }
                        Widgets.Label(divider.NewCol(58f), group.Key);
                        Widgets.Label(divider.NewCol(40f), $"{p.ageTracker?.AgeBiologicalYears ?? 0}{"TradeHub_AgeSuffix".Translate()}");
                        
                        GUI.color = RWMarketColors.GoldText;
                        Widgets.Label(divider.NewCol(76f), $"{p.MarketValue:N0}☿");
                        GUI.color = Color.white;
                        
                        Rect chkRect = divider; var chkPos = new Vector2(chkRect.x + 2f, chkRect.y + (chkRect.height - MiniRowH) / 2f);
                        // Ticking adds the pawn to the registration queue shown on the right;
                        // unticking removes it.
                        bool cur = selectedPawns.Contains(p), chk = cur;
                        Widgets.Checkbox(chkPos, ref chk, MiniRowH);
                        if (chk != cur) { if (chk) selectedPawns.Add(p); else selectedPawns.Remove(p); }
                        Text.Anchor = TextAnchor.UpperLeft;
                        yPos += RowH; idx++;
                    }
                }
                Widgets.EndScrollView();
            }
            GUI.enabled = true;
            if (pawnRegProcessing) DrawBlockerOverlay(r.AtZero(), "TradeHub_Register_Processing".Translate());
            GUI.EndClip();
        }

        // ─── PriceEditor (여러 UI에서 공유) ───
        void DrawPriceEditor(RectDivider divider, ref int pricePct, ref bool editMode, float baseMarketValue, int count = 1)
        {
            // Gives the price editor the whole width the divider has left.
            var priceRect = divider.NewCol(divider.Rect.width);
            DrawPriceEditor(priceRect, ref pricePct, ref editMode, baseMarketValue, count);
        }
        /// <summary>
        /// Price is round(round(unit value × count) × percent / 100); e.g. a value of 250, count 4
        /// and 115% give 1000 and then 1150, while 333.4 at 70% gives 333 and then 233.
        /// </summary>
        void DrawPriceEditor(Rect rect, ref int pricePct, ref bool editMode, float baseMarketValue, int count = 1)
        {
            int baseVal = Mathf.RoundToInt(baseMarketValue * count);
            int finalPrice = Mathf.RoundToInt(baseVal * (pricePct / 100f));
            // The display mode shows the final price with an edit button; the edit mode stacks the
            // percent controls above a base → final line.
            if (!editMode)
            {
                var pDiv = new RectDivider(rect, rect.GetHashCode() + 5000, new Vector2(2f, 0f));
                var valRect = pDiv.NewCol(rect.width - MiniRowH);
                Rect btnPos = pDiv;
                GUI.color = RWMarketColors.GoldText;
                Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(valRect, $"{finalPrice:N0}☿");
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                if (Widgets.ButtonText(new Rect(btnPos.x, btnPos.y + (btnPos.height - 20f) / 2f, 20f, 20f), "✏")) editMode = true;
            }
            else
            {
                var topH = rect.TopHalf();
                var botH = rect.BottomHalf();
                var tDiv = new RectDivider(topH, rect.GetHashCode() + 5001, new Vector2(2f, 0f));
                var rDec = tDiv.NewCol(20f);
                var rInc = tDiv.NewCol(20f);
                var rLbl = tDiv.NewCol(tDiv.Rect.width - 20f); // Use the remainder safely
                Rect cPos = tDiv;
                
                // Each click moves the percentage by one point, and the arrows stop at 70 and 130;
                // the initial 100 lies inside that range.
                if (Widgets.ButtonText(rDec, "▼")) pricePct = Mathf.Max(70, pricePct - 1);
                if (Widgets.ButtonText(rInc, "▲")) pricePct = Mathf.Min(130, pricePct + 1);
                Text.Anchor = TextAnchor.MiddleCenter; Text.Font = GameFont.Tiny;
                Widgets.Label(rLbl, $"{pricePct}%");
                if (Widgets.ButtonText(new Rect(cPos.x, cPos.y + (cPos.height - 20f) / 2f, 20f, 20f), "✔")) editMode = false;
                
                GUI.color = RWMarketColors.GoldText;
                Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(botH, $"{baseVal:N0} ➔ {finalPrice:N0}☿");
                GUI.color = Color.white;
                Text.Font = GameFont.Small; Text.Anchor = TextAnchor.UpperLeft;
            }
        }

        // 의뢰 탭
        void DrawRequestTab(Rect rect)
        {
            // Requests are read from ListedItems, so the tab waits for the list refresh like the
            // other listing views.
            GUI.BeginClip(rect);
            Rect ir = rect.AtZero();
            
            if (TradeManager.Instance.IsRefreshingList) { DrawCentered(ir, "TradeHub_Loading_List".Translate()); GUI.EndClip(); return; }

            float rightW = 308f;
            Rect mainR = new Rect(0f, 0f, ir.width - rightW - 8f, ir.height);
            Rect rightR = new Rect(ir.width - rightW, 0f, rightW, ir.height);
            Widgets.DrawLineVertical(rightR.x - 4f, 0f, ir.height);
            
            DrawAllRequestList(mainR);
            DrawRequestSidebar(rightR);
            
            GUI.EndClip();
        }

        void DrawAllRequestList(Rect rect)
        {
            // The main list shows only requests posted by other players; the player's own requests
            // go to the sidebar instead.
            var reqs = TradeManager.Instance.ListedItems.Where(i => i.IsRequest && i.SellerId != SteamId).ToList();
            if (reqs.Count == 0) { DrawCentered(rect, "TradeHub_Requests_Empty".Translate()); return; }
            
            // Rows are 58 pixels tall on a 62-pixel pitch, so the view is 62 pixels per request.
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, reqs.Count * 62f);
            Widgets.BeginScrollView(rect, ref requestScrollPosition, viewRect);
            float curY = 0f;
            foreach (var req in reqs)
            {
                DrawRequestRow(new Rect(0f, curY, viewRect.width, 58f), req, false);
                curY += 62f;
            }
            Widgets.EndScrollView();
        }
        
        void DrawRequestSidebar(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            Rect content = rect.ContractedBy(10f);
            float curY = content.y;
            
            Text.Font = GameFont.Small; GUI.color = RWMarketColors.GoldText;
            Widgets.Label(new Rect(content.x, curY, content.width, 22f), "TradeHub_Requests_MyTitle".Translate());
            GUI.color = Color.white; curY += 28f;
            
            // Own requests are 60-pixel cards on a 65-pixel pitch; the list is 80 pixels shorter
            // than the content so the add button pinned 45 pixels above the bottom stays clear.
            var myReqs = TradeManager.Instance.ListedItems.Where(i => i.IsRequest && i.SellerId == SteamId).ToList();
            Rect scrollRect = new Rect(content.x, curY, content.width, content.height - 80f);
            Rect viewRect = new Rect(0, 0, content.width - 16f, myReqs.Count * 65f);
            
            Widgets.BeginScrollView(scrollRect, ref myRequestScroll, viewRect);
            float rowY = 0f;
            foreach (var req in myReqs) { DrawMyRequestMiniCard(new Rect(0f, rowY, viewRect.width, 60f), req); rowY += 65f; }
            if (myReqs.Count == 0) 
            { 
                GUI.color = RWMarketColors.SubText; Text.Anchor = TextAnchor.MiddleCenter; 
                Widgets.Label(new Rect(0,20,viewRect.width,30), "TradeHub_Requests_NoHistory".Translate()); 
                Text.Anchor = TextAnchor.UpperLeft; GUI.color = Color.white; 
            }
            Widgets.EndScrollView();
            
            // 의뢰 등록 버튼
            Rect btnRect = new Rect(content.x, rect.yMax - 45f, content.width, 35f);
            if (Widgets.ButtonText(btnRect, "TradeHub_Requests_AddButton".Translate()))
            {
                Find.WindowStack.Add(new Dialog_CreateRequest());
            }
        }

        void DrawRequestRow(Rect rowRect, TradeItem req, bool isMyRequest)
        {
            // The invisible row button is checked before drawing and skipped while over the fulfil
            // button, so a fulfil click does not also open the detail window.
            var btnRect = new Rect(rowRect.xMax - 125f, rowRect.y + (rowRect.height - 30f) / 2f, 115f, 30f);
            if (!Mouse.IsOver(btnRect)) { if (Widgets.ButtonInvisible(rowRect)) Find.WindowStack.Add(new Window_RequestDetail(req)); }
            
            Widgets.DrawOptionBackground(rowRect, Mouse.IsOver(rowRect));
            
            var data = req.ItemData;
            // Rows without data are left as an empty highlighted box.
            if (data == null) return;
            
            string title = data["title"]?.ToString() ?? "(제목 없음)";
            
            var reqObj = data["reqData"] as JArray;
            // reqData may be an array, in which case only its first entry is shown, or a single
            // object; anything else shows "?" with a count of 0.
            var firstReq = reqObj != null && reqObj.Count > 0 ? reqObj[0] as JObject : data["reqData"] as JObject;
            string reqDef = firstReq?["defName"]?.ToString() ?? "?";
            int reqCount = firstReq?["count"]?.ToObject<int>() ?? 0;
            
            string rewardType = data["rewardType"]?.ToString();
            int rewardAmt = data["rewardAmount"]?.ToObject<int>() ?? 0;
            string rewardInfo;
            // Silver rewards show the amount; Item rewards list every entry as "name xN", e.g. a
            // first entry with label Steel and stackCount 50 plus a second entry with only defName
            // Gold give "Steel x50, Gold x1"; a single reward object shows the same form.
            if (rewardType == "Silver") rewardInfo = "TradeHub_Requests_Reward".Translate(rewardAmt.ToString("N0"));
            else if (rewardType == "Item")
            {
                var rewardDataObj = data["rewardData"];
                if (rewardDataObj is JArray rewardList && rewardList.Count > 0)
                {
                    // 다중 보상
                    rewardInfo = string.Join(", ", rewardList.Select(r => {
                        string name = r["label"]?.ToString() ?? r["defName"]?.ToString() ?? "?";
                        int cnt = r["stackCount"]?.ToObject<int>() ?? 1;
                        return $"{name} x{cnt}";
                    }));
                }
                else if (rewardDataObj is JObject rewardObj)
                {
                    // 단일 보상 (구버전 호환)
                    string name = rewardObj["label"]?.ToString() ?? rewardObj["defName"]?.ToString() ?? "?";
                    int cnt = rewardObj["stackCount"]?.ToObject<int>() ?? 1;
                    rewardInfo = $"{name} x{cnt}";
                }
                else rewardInfo = "TradeHub_Requests_RewardItemGeneric".Translate();
            }
            else rewardInfo = "없음";
            
            var labelRect = new Rect(rowRect.x + 10f, rowRect.y + 8f, rowRect.width - 140f, rowRect.height - 10f);
            Text.Anchor = TextAnchor.MiddleLeft;
            
            Widgets.Label(labelRect, $"<b>{title}</b>\n<size=11>{"TradeHub_Requests_ReqLabel".Translate($"{reqDef} x{reqCount}")}  |  {rewardInfo.Colorize(RWMarketColors.GoldText)}</size>");
            
            // The fulfil button is disabled while this request's id is being processed, e.g.
            // during a cancel started from the sidebar.
            bool isProcessing = TradeManager.Instance.ProcessingItemIds.Contains(req.TradeId);
            if (isProcessing) GUI.enabled = false;
            
            if (Widgets.ButtonText(btnRect, "TradeHub_Requests_Fulfill".Translate()))
            {
                Find.WindowStack.Add(new Dialog_FulfillMessage(req, SteamId, Find.CurrentMap));
            }
            if (isProcessing) GUI.enabled = true;
            Text.Anchor = TextAnchor.UpperLeft;
        }
        
        void DrawMyRequestMiniCard(Rect rect, TradeItem req)
        {
            // The close button is checked before drawing like the row above, so clicking it does
            // not also open the detail window.
            var xRect = new Rect(rect.xMax - 25f, rect.y + 5f, 20f, 20f);
            if (!Mouse.IsOver(xRect)) { if (Widgets.ButtonInvisible(rect)) Find.WindowStack.Add(new Window_RequestDetail(req)); }

            Widgets.DrawBoxSolidWithOutline(rect, new Color(0.1f,0.1f,0.1f,0.5f), new Color(1,1,1,0.1f));
            var content = rect.ContractedBy(5f);
            var data = req.ItemData;
            string title = data?["title"]?.ToString() ?? "요청글";
            
            Text.Font = GameFont.Tiny;
            
            // 제목 + X버튼 행
            Widgets.Label(new Rect(content.x, content.y, content.width - 25f, 18f), title.Truncate(content.width - 30f));
            // X 취소/철회 버튼  
            if (Widgets.ButtonImage(xRect, TexButton.CloseXSmall))
            {
                // A cancel is ignored while one is already running for this id; otherwise a
                // confirmation dialog starts it.
                if (!TradeManager.Instance.ProcessingItemIds.Contains(req.TradeId))
                {
                    Find.WindowStack.Add(new Dialog_MessageBox(
                        "TradeHub_Requests_CancelConfirm".Translate(),
                        "TradeHub_Requests_CancelOk".Translate(),
                        () =>
                        {
                            // The id is marked as processing before the call, which disables its
                            // fulfil button, and both callbacks clear it on the main thread; only
                            // success refreshes the listing and the inbox.
                            TradeManager.Instance.ProcessingItemIds.Add(req.TradeId);
                            GasApiClient.Cancel(req.TradeId, SteamId, _ =>
                                MainThreadDispatcher.Enqueue(() => {
                                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId);
                                    TradeManager.Instance.RefreshList();
                                    TradeManager.Instance.RefreshInbox(SteamId);
                                    Messages.Message("TradeHub_Requests_CancelDone".Translate(), MessageTypeDefOf.PositiveEvent, true);
                                }), err =>
                                MainThreadDispatcher.Enqueue(() => {
                                    TradeManager.Instance.ProcessingItemIds.Remove(req.TradeId);
                                    Messages.Message("TradeHub_Requests_CancelFail".Translate(err), MessageTypeDefOf.RejectInput, true);
                                }));
                        },
                        "TradeHub_Requests_CancelNo".Translate(), null, null, false, null, null));
                }
            }
            
            // 요청 내용
            GUI.color = RWMarketColors.SubText;
            // Same array-or-object rule as DrawRequestRow: the first array entry's defName, the
            // object's defName, or "?".
            string reqDef = (data?["reqData"] is JArray reqList && reqList.Count > 0 ? reqList[0]?["defName"]?.ToString() : data?["reqData"]?["defName"]?.ToString()) ?? "?";
            Widgets.Label(new Rect(content.x, content.y + 18f, content.width, 15f), "TradeHub_Requests_ReqLabel".Translate(reqDef));
            // 보상 정보
            GUI.color = RWMarketColors.GoldText;
            string rewType = data?["rewardType"]?.ToString();
            string rewDesc;
            // Item rewards name only the first reward entry; any other reward type is treated as
            // silver and shows rewardAmount, which defaults to 0.
            if (rewType == "Item") 
            {
                var rewObj = data?["rewardData"];
                string iName = null;
                if (rewObj is JArray rewArr && rewArr.Count > 0) iName = rewArr[0]?["label"]?.ToString() ?? rewArr[0]?["defName"]?.ToString();
                else if (rewObj is JObject rewOnly) iName = rewOnly["label"]?.ToString() ?? rewOnly["defName"]?.ToString();
                rewDesc = iName != null ? "TradeHub_Requests_RewardItem".Translate(iName) : "TradeHub_Requests_RewardItemGeneric".Translate();
            }
            else 
            {
                int myRewAmt = data?["rewardAmount"]?.ToObject<int>() ?? 0;
                rewDesc = "TradeHub_Requests_Reward".Translate($"{myRewAmt:N0}");
            }
            Widgets.Label(new Rect(content.x, content.y + 33f, content.width, 15f), rewDesc);
            GUI.color = Color.white;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Takes spawned, living pawns on the current map that belong to the player's faction or
        /// are prisoners of the colony; pawns away in caravans or not spawned are not offered.
        /// </summary>
        void RebuildPawnList() { selectedPawns.Clear(); localPawns.Clear(); foreach (var p in Find.CurrentMap.mapPawns.AllPawnsSpawned) { if (p.Dead) continue; if (p.Faction != Faction.OfPlayer && !p.IsPrisonerOfColony) continue; localPawns.Add(p); } }
        /// <summary>
        /// Regroups sellable launchable items by def and keeps each def's previous RegisterCount,
        /// capped at the new total; e.g. 30 steel queued with only 20 now on hand becomes 20. Price
        /// percentages and edit modes start fresh, and the list is sorted by label.
        /// </summary>
        void RebuildItemList() { var oldCounts = localItems.ToDictionary(e => e.Def.defName, e => e.RegisterCount); localItems.Clear(); var groups = new Dictionary<ThingDef, ItemEntry>(); foreach (var th in TradeUtility.AllLaunchableThingsForTrade(Find.CurrentMap)) { if (th.def.category != ThingCategory.Item) continue; if (!TradeUtility.EverPlayerSellable(th.def)) continue; if (!groups.TryGetValue(th.def, out var e)) { e = new ItemEntry(th.def); groups[th.def] = e; localItems.Add(e); } e.Things.Add(th); e.TotalCount += th.stackCount; } foreach (var e in localItems) if (oldCounts.TryGetValue(e.Def.defName, out int prev)) { e.RegisterCount = Mathf.Min(prev, e.TotalCount); e.RegisterCountBuf = e.RegisterCount.ToString(); } localItems.Sort((a, b) => string.Compare(a.Def.LabelCap, b.Def.LabelCap, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Starts a sequential chain; itemRegProcessing stays set until ProcessNextItem passes the
        /// last index.
        /// </summary>
        void TryRegisterItems(List<ItemEntry> queue) { if (queue.Count == 0) return; itemRegProcessing = true; itemRegStatus = ""; itemRegOk = true; ProcessNextItem(queue, 0); }
        /// <summary>
        /// Registers one entry per call and moves to the next only from the callback, so calls
        /// never overlap. The first stack is serialized with stackCount replaced by the queued
        /// count. Before the request the count is taken off the map from stacks from the last one
        /// back, e.g. stacks 75, 75, 20 with count 100 take 20, 75, then 5, so nothing can change
        /// them while it is pending. On success each part is removed; a failure sets each part back
        /// where it lay, records its message and continues. At the end the done message is shown
        /// only when no entry failed; otherwise the last failure message stays.
        /// </summary>
        void ProcessNextItem(List<ItemEntry> queue, int idx) { if (idx >= queue.Count) { MainThreadDispatcher.Enqueue(() => { itemRegProcessing = false; if (itemRegOk) itemRegStatus = "TradeHub_Register_Done".Translate(queue.Count); TradeManager.Instance.RefreshList(); needDataSync = true; RebuildItemList(); }); return; } var entry = queue[idx]; int count = entry.RegisterCount; int baseVal = Mathf.RoundToInt((entry.AnyThing?.MarketValue ?? 0f) * count); int finalPrice = Mathf.RoundToInt(baseVal * (entry.PricePct / 100f)); JObject data = ThingSerializer.Serialize(entry.AnyThing); data["stackCount"] = count; var parts = new List<(Thing part, IntVec3 cell)>(); for (int rem = count, i = entry.Things.Count - 1; i >= 0 && rem > 0; i--) { int take = Mathf.Min(rem, entry.Things[i].stackCount); IntVec3 cell = entry.Things[i].PositionHeld; parts.Add((entry.Things[i].SplitOff(take), cell)); rem -= take; } GasApiClient.Register(SteamId, entry.Def.defName, data, finalPrice, _ => MainThreadDispatcher.Enqueue(() => { foreach (var piece in parts) LaunchAsDropPod(piece.part, Find.CurrentMap); ProcessNextItem(queue, idx + 1); }), err => MainThreadDispatcher.Enqueue(() => { foreach (var piece in parts) GenPlace.TryPlaceThing(piece.part, piece.cell, Find.CurrentMap, ThingPlaceMode.Near); itemRegStatus = "TradeHub_Register_Fail".Translate(err); itemRegOk = false; ProcessNextItem(queue, idx + 1); }), ""); }
        /// <summary>
        /// Pawns that exactly match an existing pawn listing are reported in a caution message and
        /// left out; if none remain, a rejection message is shown and nothing starts.
        /// </summary>
        void TryRegisterPawns(List<Pawn> queue) { if (queue.Count == 0) return; var dup = queue.Where(IsPawnAlreadyListed).ToList(); if (dup.Count > 0) Messages.Message("TradeHub_DupWarning".Translate(string.Join(", ", dup.Select(p => p.Name?.ToStringShort ?? p.def.label))), MessageTypeDefOf.CautionInput, true); var toReg = queue.Where(p => !IsPawnAlreadyListed(p)).ToList(); if (toReg.Count == 0) { Messages.Message("TradeHub_NothingToRegister".Translate(), MessageTypeDefOf.RejectInput, true); return; } pawnRegProcessing = true; ProcessNextPawn(toReg, 0); }
        /// <summary>
        /// Sequential like ProcessNextItem: each pawn is serialized with stackCount 1 and priced at
        /// round(market value × percent / 100), e.g. 1234.5 at 110% gives 1358, and its portrait is
        /// sent along. Success removes it from the selection and takes it off the map; failure
        /// shows the error and continues.
        /// </summary>
        void ProcessNextPawn(List<Pawn> queue, int idx) { if (idx >= queue.Count) { MainThreadDispatcher.Enqueue(() => { pawnRegProcessing = false; TradeManager.Instance.RefreshList(); needDataSync = true; RebuildPawnList(); }); return; } var pawn = queue[idx]; JObject data = ThingSerializer.Serialize(pawn); data["stackCount"] = 1; int pct = pawnPricePct.TryGetValue(pawn, out int p) ? p : 100; int finalPrice = Mathf.RoundToInt(pawn.MarketValue * (pct / 100f)); string portraitBase64 = ThingSerializer.GetPawnPortraitBase64(pawn); GasApiClient.Register(SteamId, pawn.def.defName, data, finalPrice, _ => MainThreadDispatcher.Enqueue(() => { selectedPawns.Remove(pawn); LaunchAsDropPod(pawn, Find.CurrentMap); ProcessNextPawn(queue, idx + 1); }), err => MainThreadDispatcher.Enqueue(() => { Messages.Message(err, MessageTypeDefOf.RejectInput, true); ProcessNextPawn(queue, idx + 1); }), portraitBase64); }
        
        static void LaunchAsDropPod(Thing thing, Map map)
        {
            // The effect cell is read before the thing is removed; unspawned things, such as
            // split-off stacks, use the map's trade drop spot instead.
            IntVec3 cell = thing.Spawned ? thing.Position : DropCellFinder.TradeDropSpot(map);
            // Memories are given while the sold humanlike still exists, since the lookup reads the
            // observers' relations and opinions of it.
            if (thing is Pawn soldPawn && soldPawn.RaceProps.Humanlike) ApplySoldThoughts(soldPawn);
            if (thing.Spawned) thing.DeSpawn(DestroyMode.Vanish);
            if (!thing.Destroyed) thing.Destroy(DestroyMode.Vanish);
            // The thing is gone whether or not the cell is inside the map; only the effects depend
            // on the bounds check.
            if (!cell.InBounds(map)) return;
            Vector3 pos = cell.ToVector3Shifted();
            // Six dust puffs scattered within one cell, two smoke puffs, sparks and a glow mark
            // the spot.
            for (int i = 0; i < 6; i++) FleckMaker.ThrowDustPuff(pos + Gen.RandomHorizontalVector(1f), map, 1.2f);
            FleckMaker.ThrowSmoke(pos, map, 2f); FleckMaker.ThrowSmoke(pos, map, 2f);
            FleckMaker.ThrowMicroSparks(pos, map); FleckMaker.ThrowLightningGlow(pos, map, 2f);
        }
        static void ApplySoldThoughts(Pawn soldPawn)
        {
            // Observers are every living free colonist and prisoner, including those in caravans
            // or travelling transporters; the sold pawn itself and pawns without a mood need are
            // skipped.
            foreach (var pawn in PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_FreeColonistsAndPrisoners)
            {
                if (pawn == soldPawn || pawn.needs?.mood == null) continue;
                ThoughtDef thoughtDef = GetSoldThoughtFor(pawn, soldPawn);
                if (thoughtDef != null) pawn.needs.mood.thoughts.memories.TryGainMemory(thoughtDef, soldPawn);
            }
        }
        static ThoughtDef GetSoldThoughtFor(Pawn observer, Pawn soldPawn)
        {
            // Lookup order: relation plus gender, relation alone, a generic kin thought, then a
            // friend thought when opinion is at least 20; e.g. relation Sibling and a female pawn
            // try TN_Sold_Sibling_Female, TN_Sold_Sibling and TN_Sold_Kin. Any gender other than
            // Male uses the Female suffix, and when no def exists the result is null.
            PawnRelationDef relation = observer.GetMostImportantRelation(soldPawn);
            string gSuffix = soldPawn.gender == Gender.Male ? "Male" : "Female";
            if (relation != null && DefDatabase<ThoughtDef>.GetNamedSilentFail("TN_Sold_" + relation.defName + "_" + gSuffix) is ThoughtDef genderedThought) return genderedThought;
            if (relation != null && DefDatabase<ThoughtDef>.GetNamedSilentFail("TN_Sold_" + relation.defName) is ThoughtDef relationThought) return relationThought;
            if (relation != null && DefDatabase<ThoughtDef>.GetNamedSilentFail("TN_Sold_Kin") is ThoughtDef kinThought) return kinThought;
            if (observer.relations.OpinionOf(soldPawn) >= 20) return DefDatabase<ThoughtDef>.GetNamedSilentFail("TN_Sold_Friend");
            return null;
        }

        bool IsPawnAlreadyListed(Pawn pawn)
        {
            // A pawn counts as already listed only when def, kind, gender, biological age, name,
            // skill key and trait key all equal those of one pawn listing; keys are built the same
            // way from the live pawn and from the JSON.
            string defName = pawn.def.defName;
            string kindDefName = pawn.kindDef?.defName ?? "";
            string gender = pawn.gender.ToString();
            int age = pawn.ageTracker?.AgeBiologicalYears ?? 0;
            string nameKey = GetPawnFullNameKey(pawn);
            string skillKey = GetSkillKey(pawn);
            string traitKey = GetTraitKey(pawn);
            foreach (var item in TradeManager.Instance.ListedItems)
            {
                var d = item.ItemData;
                if (d == null || d["type"]?.ToString() != "Pawn") continue;
                if (d["defName"]?.ToString() != defName) continue;
                if (d["kindDef"]?.ToString() != kindDefName) continue;
                if (d["gender"]?.ToString() != gender) continue;
                // Missing age data becomes -1 so it cannot equal a real age.
                if ((d["ageBio"]?.ToObject<int>() ?? -1) != age) continue;
                if (GetFullNameKeyFromData(d) != nameKey) continue;
                if (GetSkillKeyFromData(d) != skillKey) continue;
                if (GetTraitKeyFromData(d) != traitKey) continue;
                return true; // 완전 일치
            }
            return false;
        }

        static string GetPawnFullNameKey(Pawn pawn)
        {
            // Triple names become "first|nick|last", Single names their text, and anything else an
            // empty key.
            if (pawn.Name is NameTriple t) return $"{t.First}|{t.Nick}|{t.Last}";
            if (pawn.Name is NameSingle s) return s.Name ?? "";
            return "";
        }
        static string GetSkillKey(Pawn pawn)
        {
            if (pawn.skills == null) return "";
            // Sorted by defName and joined as "def:level" pairs, e.g. "Animals:3,Artistic:0", so
            // two pawns compare equal regardless of skill order.
            return string.Join(",", pawn.skills.skills.OrderBy(s => s.def.defName).Select(s => $"{s.def.defName}:{s.Level}"));
        }
        static string GetTraitKey(Pawn pawn)
        {
            if (pawn.story?.traits == null) return "";
            // Same scheme as the skill key, using each trait's degree.
            return string.Join(",", pawn.story.traits.allTraits.OrderBy(t => t.def.defName).Select(t => $"{t.def.defName}:{t.Degree}"));
        }
        static string GetFullNameKeyFromData(JObject data)
        {
            // Mirrors GetPawnFullNameKey on the serialized name object so the two keys line up.
            var nObj = data["name"]; if (nObj == null) return "";
            var nt = nObj["type"]?.ToString();
            if (nt == "Triple") return $"{nObj["first"]}|{nObj["nick"]}|{nObj["last"]}";
            if (nt == "Single") return nObj["name"]?.ToString() ?? "";
            return "";
        }
        static string GetSkillKeyFromData(JObject data)
        {
            var sArr = data["skills"] as JArray; if (sArr == null) return "";
            // A missing level counts as 0, matching how level-0 skills appear in the live pawn
            // key.
            return string.Join(",", sArr.OrderBy(s => s["def"]?.ToString()).Select(s => $"{s["def"]}:{s["level"]?.ToObject<int>() ?? 0}"));
        }
        static string GetTraitKeyFromData(JObject data)
        {
            var tArr = data["traits"] as JArray; if (tArr == null) return "";
            return string.Join(",", tArr.OrderBy(t => t["def"]?.ToString()).Select(t => $"{t["def"]}:{t["degree"]?.ToObject<int>() ?? 0}"));
        }

        // ▼ 폰 여부 판별 (ThingDef.category 또는 데이터의 type)
        bool IsPawnItem(TradeItem item)
        {
            // && binds tighter than ||, so either a loaded pawn def or a data type of "Pawn" is
            // enough.
            var def = DefDatabase<ThingDef>.GetNamedSilentFail(item.ItemDef);
            return def != null && def.category == ThingCategory.Pawn || item.ItemData?["type"]?.ToString() == "Pawn";
        }
        /// <summary>
        /// These three ItemDef names mark inbox entries that go to the Rewards sub-tab.
        /// </summary>
        static bool IsRewardItem(TradeItem item) => item.ItemDef == "FulfilledItems" || item.ItemDef == "ItemReward" || item.ItemDef == "CancelRefund";

        // 아이템 요구 모드 검사
        static List<string> GetMissingModsForItem(TradeItem item)
        {
            // Mod ids are compared lower-cased against running PackageIds. For a Bundle only the
            // inner items' lists are checked and the result is deduplicated; otherwise the
            // top-level list is checked and repeats are kept.
            var missing = new List<string>();
            var data = item.ItemData;
            if (data == null) return missing;
            // 묶음(Bundle) 아이템인 경우 내부 items 순회
            if (data["type"]?.ToString() == "Bundle" && data["items"] is JArray bundleItems)
            {
                foreach (var bi in bundleItems.OfType<JObject>())
                {
                    if (bi["requiredMods"] is JArray arr)
                        foreach (var m in arr)
                        {
                            string modId = m.ToString().ToLowerInvariant();
                            if (!LoadedModManager.RunningMods.Any(x => x.PackageId.ToLowerInvariant() == modId))
                                missing.Add(modId);
                        }
                }
                return missing.Distinct().ToList();
            }
            if (data["requiredMods"] is JArray reqArray)
            {
                foreach (var m in reqArray)
                {
                    string modId = m.ToString().ToLowerInvariant();
                    if (!LoadedModManager.RunningMods.Any(x => x.PackageId.ToLowerInvariant() == modId))
                        missing.Add(modId);
                }
            }
            return missing;
        }

        /// <summary>
        /// Labels start 4 pixels in and advance by each column's width; empty labels still reserve
        /// their width so the header lines up with the row dividers.
        /// </summary>
        static void DrawSimpleHeader(Rect r, (string label, float width)[] cols)
        {
            Widgets.DrawMenuSection(r);
            Text.Anchor = TextAnchor.MiddleLeft; GUI.color = Color.grey; Text.Font = GameFont.Tiny;
            float x = r.x + 4f;
            foreach (var col in cols) { if (!string.IsNullOrEmpty(col.label)) Widgets.Label(new Rect(x, r.y, col.width, r.height), col.label); x += col.width; }
            GUI.color = Color.white; Text.Font = GameFont.Small; Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Same as DrawSimpleHeader with a 2-pixel start, used by the queue panels.
        /// </summary>
        static void DrawRightHeader(Rect r, (string label, float width)[] cols)
        {
            Widgets.DrawMenuSection(r);
            Text.Anchor = TextAnchor.MiddleLeft; GUI.color = Color.grey; Text.Font = GameFont.Tiny;
            float x = r.x + 2f;
            foreach (var col in cols) { if (!string.IsNullOrEmpty(col.label)) Widgets.Label(new Rect(x, r.y, col.width, r.height), col.label); x += col.width; }
            GUI.color = Color.white; Text.Font = GameFont.Small; Text.Anchor = TextAnchor.UpperLeft;
        }

        static void DrawRightTitle(Rect r, string title)
        {
            Text.Font = GameFont.Tiny; GUI.color = RWMarketColors.SubText; Text.Anchor = TextAnchor.MiddleLeft;
            // The title is upper-cased and indented by two spaces, with a rule along its bottom
            // edge.
            Widgets.Label(r, "  " + title.ToUpper()); Widgets.DrawLineHorizontal(r.x, r.yMax, r.width);
            GUI.color = Color.white; Text.Font = GameFont.Small; Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Resets colour and anchor afterwards but leaves the font as the caller set it.
        /// </summary>
        static void DrawCentered(Rect r, string text)
        {
            Text.Anchor = TextAnchor.MiddleCenter; GUI.color = Color.grey;
            Widgets.Label(r, text); GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
        }
        /// <summary>
        /// A 65% black box with a medium yellow message; callers draw it after re-enabling the GUI
        /// so it covers the disabled list.
        /// </summary>
        static void DrawBlockerOverlay(Rect r, string msg)
        {
            Widgets.DrawBoxSolid(r, new Color(0f, 0f, 0f, 0.65f));
            Text.Anchor = TextAnchor.MiddleCenter; GUI.color = Color.yellow; Text.Font = GameFont.Medium;
            Widgets.Label(r, msg); Text.Font = GameFont.Small; GUI.color = Color.white; Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// One entry per ThingDef: Things holds its stacks and TotalCount their sum, RegisterCount
        /// is the queued amount kept between 0 and TotalCount, and RegisterCountBuf is the editable
        /// text. PricePct starts at 100. AnyThing, the first stack, supplies the icon, label, unit
        /// market value and the serialized data.
        /// </summary>
        class ItemEntry { public ThingDef Def; public List<Thing> Things = new List<Thing>(); public int TotalCount; public int RegisterCount; public string RegisterCountBuf = "0"; public int PricePct = 100; public bool EditPriceMode = false; public Thing AnyThing => Things.FirstOrDefault(); public ItemEntry(ThingDef def) { Def = def; } }
    }
}
