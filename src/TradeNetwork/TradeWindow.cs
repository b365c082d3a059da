/*
 * Draws a three-column trading window every frame. The first column is a card grid of other
 * sellers' listings, the second is a buy cart with a purchase button, and the third is split
 * between the player's own listings and a mailbox of withdrawals and receivable items. Each frame
 * reads its data fresh from TradeManager, CartManager and CartProcessor, so the window itself
 * keeps only scroll positions and a log of per-item results. Button clicks hand cart contents to
 * CartProcessor. Its completion callbacks queue a message and a refresh through
 * MainThreadDispatcher. Opening the window starts a list and inbox refresh, and the header can
 * spawn an incoming pod at an empty launcher before closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// A modal IMGUI window. The constructor pauses the game and absorbs input around the window,
    /// and the window closes only through its X button or Close, not by clicking outside it.
    /// </summary>
    [StaticConstructorOnStartup]
    public class TradeWindow : Window
    {
        /// <summary>
        /// Layout sizes in UI pixels. SectionTitleH and RowH are also reused as button heights and
        /// widths in several rows, so changing them resizes those buttons too.
        /// </summary>
        private const float HeaderH = 44f;
        private const float FooterH = 48f;
        private const float CardW = 120f;
        private const float CardH = 160f;
        private const float CardGap = 8f;
        private const float RowH = 32f;
        private const float SectionTitleH = 22f;

        /// <summary>
        /// Offsets for the four scroll views, kept across frames so each list holds its position
        /// while the window stays open.
        /// </summary>
        private Vector2 _marketScroll;
        private Vector2 _myListedScroll;
        private Vector2 _inboxScroll;
        private Vector2 _cartScroll;

        /// <summary>
        /// Player id cached in a static field and shared by every TradeWindow instance. SteamId
        /// fills it on first read via SteamIdHelper.Get and returns the same string afterwards. It
        /// splits listings into the player's and everyone else's, and it is passed as the caller id
        /// to every cart action.
        /// </summary>
        private static string _steamId;
        public static string SteamId => _steamId ?? (_steamId = SteamIdHelper.Get());
        /// <summary>
        /// Per-item result messages from the processors' onProgress callbacks. The list is cleared
        /// when a new batch starts. The footer shows only the last entry, green when ok and red
        /// otherwise.
        /// </summary>
        private readonly List<(string msg, bool ok)> _log = new List<(string, bool)>();

        public TradeWindow()
        {
            forcePause              = true;
            absorbInputAroundWindow = true;
            soundAppear             = SoundDefOf.CommsWindow_Open;
            soundClose              = SoundDefOf.CommsWindow_Close;
            doCloseX                = true;
            closeOnClickedOutside   = false;
        }

        /// <summary>
        /// Width is fixed at 1280 and height is 92% of the screen, capped at 860. A 1080 px screen
        /// gives 993.6, capped to 860; a 768 px screen gives about 706.6.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(1280f, Mathf.Min(UI.screenHeight * 0.92f, 860f));
        protected override float Margin => 10f;

        public override void PostOpen()
        {
            base.PostOpen();
            // Refreshes after base setup, so listing and inbox data reload each time the window
            // opens. While TradeManager reports a refresh in progress, the columns show a loading
            // label.
            RefreshAll();
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Header and footer are cut from the top and bottom edges. The body starts 4 px below
            // the header and ends 4 px above the footer, which is why 8 is subtracted from its
            // height.
            var headerRect  = inRect.TopPartPixels(HeaderH);
            var footerRect  = inRect.BottomPartPixels(FooterH);
            var mainContent = new Rect(
                inRect.x, inRect.y + HeaderH + 4f,
                inRect.width, inRect.height - HeaderH - FooterH - 8f);

            DrawHeader(headerRect);
            DrawBody(mainContent);
            DrawFooter(footerRect);
        }

        // =====================================================================
        // 헤더
        // =====================================================================
        private void DrawHeader(Rect r)
        {
            // Text.Font, Text.Anchor and GUI.color are global drawing state. Each drawing method
            // here sets them and restores Small, UpperLeft and white, so later draws in the same
            // frame are not affected.
            Text.Font   = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleLeft;
            Widgets.Label(new Rect(r.x, r.y, r.width * 0.4f, r.height),
                "<color=#cfad45>PAWN 거래소</color>");

            Text.Font   = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            // Centers the 28 px buttons vertically in the 44 px header, which gives an 8 px top
            // offset.
            float btnY = r.y + (r.height - 28f) / 2f;
            if (Widgets.ButtonText(new Rect(r.xMax - 280f, btnY, 130f, 28f), "새로 고침"))
                RefreshAll();
            // The window closes right after the spawn attempt, including when TrySpawnTradePod
            // found no empty launcher and only posted a rejection message.
            if (Widgets.ButtonText(new Rect(r.xMax - 140f, btnY, 130f, 28f), "상품 등록 →"))
            {
                TrySpawnTradePod();
                Close();
            }

            Widgets.DrawLineHorizontal(r.x, r.yMax, r.width);
        }

        // =====================================================================
        // 본문 3열
        // =====================================================================
        private void DrawBody(Rect r)
        {
            // Three equal columns with two 8 px gutters, and a divider line in the middle of each
            // gutter. With an inner width of 1260, each column is (1260-16)/3 ≈ 414.7 px before
            // the 4 px side contraction.
            float colW = (r.width - 16f) / 3f;
            var c1 = new Rect(r.x, r.y, colW, r.height);
            var c2 = new Rect(r.x + colW + 8f, r.y, colW, r.height);
            var c3 = new Rect(r.x + colW * 2f + 16f, r.y, colW, r.height);

            Widgets.DrawLineVertical(c1.xMax + 4f, r.y, r.height);
            Widgets.DrawLineVertical(c2.xMax + 4f, r.y, r.height);

            DrawCol1_Market(c1.ContractedBy(4f, 0));
            DrawCol2_Cart(c2.ContractedBy(4f, 0));
            DrawCol3_MyListedAndInbox(c3.ContractedBy(4f, 0));
        }

        // =====================================================================
        // 열 1: 거래소 매물 카드 그리드
        // =====================================================================
        private void DrawCol1_Market(Rect r)
        {
            DrawSectionTitle(r.TopPartPixels(SectionTitleH), "거래소 매물");
            var gridRect = r.BottomPartPixels(r.height - SectionTitleH - 2f);

            // While the list refresh runs, the loading label replaces the whole grid, so card cart
            // buttons cannot be pressed mid-refresh.
            if (TradeManager.Instance.IsRefreshingList)
            {
                DrawCentered(gridRect, "불러오는 중...");
                return;
            }

            // Shows only entries whose seller id differs from the player's. Null items and items
            // without a seller are dropped. The player's own entries appear in DrawMyListed
            // instead.
            var items = TradeManager.Instance.ListedItems
                .Where(x => x != null && x.SellerId != null && x.SellerId != SteamId)
                .ToList();
            if (items.Count == 0) { DrawCentered(gridRect, "등록된 매물이 없습니다."); return; }

            // Column count fits the width minus the 16 px scrollbar, with a minimum of 1. For a
            // grid width of 406.7, floor(390.7/128) = 3 columns. Seven items then need ceil(7/3) =
            // 3 rows and 3*168 = 504 px of scroll content.
            int cols      = Mathf.Max(1, Mathf.FloorToInt((gridRect.width - 16f) / (CardW + CardGap)));
            int rows      = Mathf.CeilToInt((float)items.Count / cols);
            float contentH = rows * (CardH + CardGap);
            var viewRect  = new Rect(0f, 0f, gridRect.width - 16f, contentH);

            Widgets.BeginScrollView(gridRect, ref _marketScroll, viewRect);
            for (int i = 0; i < items.Count; i++)
            {
                // Items fill row by row; with 3 columns, index 4 lands at column 1, row 1.
                int col = i % cols;
                int row = i / cols;
                var cardRect = new Rect(col * (CardW + CardGap), row * (CardH + CardGap), CardW, CardH);
                DrawMarketCard(cardRect, items[i]);
            }
            Widgets.EndScrollView();
        }

        private void DrawMarketCard(Rect r, TradeItem item)
        {
            // Cart membership is looked up by TradeId every frame. It drives the green tint,
            // suppresses the hover highlight and switches the button between add and remove.
            bool inCart         = CartManager.IsInBuyCart(item.TradeId);
            Color bgColor       = inCart ? new Color(0.10f, 0.25f, 0.10f) : new Color(0.13f, 0.13f, 0.13f);
            Color borderColor   = inCart ? new Color(0.30f, 0.70f, 0.30f) : new Color(0.28f, 0.28f, 0.28f);

            Widgets.DrawBoxSolidWithOutline(r, bgColor, borderColor);
            if (Mouse.IsOver(r) && !inCart) Widgets.DrawHighlight(r);
            // The tooltip text is rebuilt every frame the card is drawn, including parsing the
            // item's XML.
            TooltipHandler.TipRegion(r, BuildPawnTooltip(item));

            var topHalf    = r.TopHalf();
            var bottomHalf = r.BottomHalf();

            float iconSize = 64f;
            var iconRect = new Rect(
                topHalf.x + (topHalf.width - iconSize) / 2f,
                topHalf.y + (topHalf.height - iconSize) / 2f,
                iconSize, iconSize);

            // 캐시된 초상화 or Thing 아이콘으로 폴백
            Texture2D portrait = PortraitCache.Get(item.TradeId);
            if (portrait != null)
                GUI.DrawTexture(iconRect, portrait, ScaleMode.ScaleToFit);
            else
                DrawPawnIcon(iconRect, item.ItemData);

            Text.Anchor = TextAnchor.MiddleCenter;
            Text.Font   = GameFont.Small;
            Widgets.Label(
                new Rect(bottomHalf.x, bottomHalf.y + 4f, bottomHalf.width, 20f),
                item.Label.Truncate(bottomHalf.width - 8f));

            Text.Font = GameFont.Tiny;
            GUI.color = new Color(0.75f, 0.85f, 0.75f);
            string skillInfo = GetTopSkills(item.ItemData);
            Widgets.Label(
                new Rect(bottomHalf.x, bottomHalf.y + 24f, bottomHalf.width, 18f),
                skillInfo.Truncate(bottomHalf.width - 8f));

            GUI.color = new Color(1f, 0.9f, 0.3f);
            Widgets.Label(
                new Rect(bottomHalf.x, bottomHalf.y + 42f, bottomHalf.width, 18f),
                $"{item.Price:N0} ☿");

            GUI.color = Color.white;
            Text.Font   = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            // The button's top sits SectionTitleH (22 px) above the card bottom and it is 18 px
            // tall, leaving 4 px below it.
            var btnRect = new Rect(r.x + 4f, r.yMax - SectionTitleH, r.width - 8f, 18f);
            if (inCart)
            {
                if (Widgets.ButtonText(btnRect, "장바구니 제거"))
                    CartManager.RemoveFromBuyCart(item.TradeId);
            }
            else
            {
                if (Widgets.ButtonText(btnRect, "장바구니 담기"))
                    CartManager.AddToBuyCart(item);
            }
        }

        // =====================================================================
        // 열 2: 장바구니
        // =====================================================================
        private void DrawCol2_Cart(Rect r)
        {
            // Snapshots the cart with ToList, so clicking a row's remove button during the loop
            // does not change the collection being iterated.
            var cart = CartManager.BuyCart.ToList();
            DrawSectionTitle(r.TopPartPixels(SectionTitleH), "구매 장바구니");

            // The list area leaves 36 px at the bottom for the 32 px execute button placed at
            // r.yMax - RowH.
            var listRect = r.BottomPartPixels(r.height - SectionTitleH - 2f - 36f);
            var execRect = new Rect(r.x, r.yMax - RowH, r.width, RowH);

            if (cart.Count == 0)
            {
                DrawCentered(listRect, "비어있습니다.");
            }
            else
            {
                float contentH = cart.Count * RowH;
                var viewRect   = new Rect(0f, 0f, listRect.width - 16f, contentH);

                Widgets.BeginScrollView(listRect, ref _cartScroll, viewRect);
                for (int i = 0; i < cart.Count; i++)
                {
                    var row     = cart[i];
                    var rowRect = new Rect(0f, i * RowH, viewRect.width, RowH);
                    if (i % 2 == 0) Widgets.DrawLightHighlight(rowRect);

                    var icon = new Rect(rowRect.x + 2f, rowRect.y + 3f, 26f, 26f);
                    DrawPawnIcon(icon, row.ItemData);

                    Text.Anchor = TextAnchor.MiddleLeft;
                    Text.Font   = GameFont.Small;
                    float lx = icon.xMax + 4f;
                    float lw = viewRect.width - lx - 96f;
                    Widgets.Label(new Rect(lx, rowRect.y, lw, rowRect.height), row.Label.Truncate(lw));

                    GUI.color = new Color(1f, 0.9f, 0.3f);
                    Widgets.Label(new Rect(lx + lw + 4f, rowRect.y, 50f, rowRect.height), $"{row.Price:N0}☿");
                    GUI.color = Color.white;
                    Text.Anchor = TextAnchor.UpperLeft;

                    var removeRect = new Rect(rowRect.xMax - 36f, rowRect.y + 4f, RowH, SectionTitleH);
                    if (Widgets.ButtonText(removeRect, "×"))
                        CartManager.RemoveFromBuyCart(row.TradeId);
                }
                Widgets.EndScrollView();
            }

            // Silver and the cart total are read fresh every frame, so the button follows changes
            // in stored silver and cart contents without a refresh.
            long silver      = TradeManager.Instance.AvailableSilver(Find.CurrentMap);
            long total       = CartManager.BuyCartTotalPrice;
            // Purchase is allowed only with a nonzero total, enough silver and no buy batch
            // running. For example, 500 silver against a 600 total disables the button and turns
            // it red; an empty cart totals 0 and only disables it.
            bool canExec     = total > 0 && silver >= total && !CartProcessor.IsBuyProcessing;

            GUI.enabled = canExec;
            string execLabel = CartProcessor.IsBuyProcessing
                ? "처리 중..."
                : $"구매 실행 ({cart.Count}건 / {total:N0}☿)";
            if (total > silver) GUI.color = Color.red;

            if (Widgets.ButtonText(execRect, execLabel))
            {
                // Starts a fresh log. Each item's result is appended as it completes, and the
                // footer shows the newest one.
                _log.Clear();
                CartProcessor.ProcessBuyCart(SteamId, Find.CurrentMap,
                    onProgress: (item, ok, msg) => _log.Add((msg, ok)),
                    onAllDone: (s, f) =>
                    {
                        // The completion work runs through MainThreadDispatcher.Enqueue rather
                        // than directly in the callback. RefreshAll inside it reloads the market
                        // and inbox after the batch.
                        MainThreadDispatcher.Enqueue(() =>
                        {
                            Messages.Message(
                                $"구매 완료: 성공 {s}건, 실패 {f}건",
                                s > 0 ? MessageTypeDefOf.PositiveEvent : MessageTypeDefOf.RejectInput,
                                historical: true);
                            RefreshAll();
                        });
                    });
            }
            GUI.color   = Color.white;
            GUI.enabled = true;
        }

        // =====================================================================
        // 열 3: 내 매물 + 우편함
        // =====================================================================
        private void DrawCol3_MyListedAndInbox(Rect r)
        {
            // Splits the column in two, with an 8 px band around the divider line at the midpoint.
            float halfH   = r.height * 0.5f;
            var myListed  = r.TopPartPixels(halfH - 4f);
            var inboxRect = new Rect(r.x, r.y + halfH + 4f, r.width, r.height - halfH - 4f);

            Widgets.DrawLineHorizontal(r.x, r.y + halfH, r.width);
            DrawMyListed(myListed);
            DrawInbox(inboxRect);
        }

        private void DrawMyListed(Rect r)
        {
            // The exact complement of the market filter: only non-null entries whose seller id
            // equals the player's id.
            var myItems = TradeManager.Instance.ListedItems
                .Where(x => x != null && x.SellerId != null && x.SellerId == SteamId)
                .ToList();

            DrawSectionTitle(r.TopPartPixels(SectionTitleH), $"내 매물 ({myItems.Count}건)");
            var listRect = r.BottomPartPixels(r.height - SectionTitleH - 2f);

            if (myItems.Count == 0)
            {
                DrawCentered(listRect, "등록한 매물이 없습니다.");
                return;
            }

            float contentH = myItems.Count * RowH;
            var   viewRect = new Rect(0f, 0f, listRect.width - 16f, contentH);

            Widgets.BeginScrollView(listRect, ref _myListedScroll, viewRect);
            for (int i = 0; i < myItems.Count; i++)
            {
                var rowRect = new Rect(0f, i * RowH, viewRect.width, RowH);
                if (i % 2 == 0) Widgets.DrawLightHighlight(rowRect);
                if (Mouse.IsOver(rowRect)) Widgets.DrawHighlight(rowRect);

                var   item         = myItems[i];
                // Rows in the cancel cart get a red overlay and a button that takes them back out.
                // Other rows get the withdraw button, which adds them to the cancel cart; they
                // then also appear at the top of the mailbox.
                bool  inCancelCart = CartManager.IsInCancelCart(item.TradeId);

                if (inCancelCart)
                    Widgets.DrawBoxSolid(rowRect, new Color(0.6f, 0.1f, 0.1f, 0.3f));

                var icon = new Rect(rowRect.x + 2f, rowRect.y + 3f, 26f, 26f);
                // 캐시된 초상화 우선, 폴백으로 Thing 아이콘
                Texture2D portrait = PortraitCache.Get(item.TradeId);
                if (portrait != null)
                    GUI.DrawTexture(icon, portrait, ScaleMode.ScaleToFit);
                else
                    DrawPawnIcon(icon, item.ItemData);

                Text.Anchor = TextAnchor.MiddleLeft;
                Text.Font   = GameFont.Small;
                float lx = icon.xMax + 4f;
                // Label width leaves 110 px on the right for the 60 px price and the 42 px action
                // button.
                float lw = viewRect.width - lx - 110f;
                Widgets.Label(new Rect(lx, rowRect.y, lw, rowRect.height), item.Label.Truncate(lw));

                GUI.color = new Color(1f, 0.9f, 0.3f);
                Widgets.Label(new Rect(lx + lw + 4f, rowRect.y, 60f, rowRect.height), $"{item.Price:N0}☿");
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;

                var actionRect = new Rect(rowRect.xMax - 46f, rowRect.y + 4f, 42f, SectionTitleH);
                if (inCancelCart)
                {
                    if (Widgets.ButtonText(actionRect, "취소"))
                        CartManager.RemoveFromCancelCart(item.TradeId);
                }
                else
                {
                    if (Widgets.ButtonText(actionRect, "회수"))
                        CartManager.AddToCancelCart(item);
                }
            }
            Widgets.EndScrollView();
        }

        private void DrawInbox(Rect r)
        {
            // Both lists are snapshotted with ToList, so checkbox and cancel clicks while drawing
            // do not change what is being iterated.
            var cancelQueue = CartManager.CancelCart.ToList();
            // Inbox items whose TradeId is in ProcessingItemIds are hidden from both the rows and
            // the count.
            var receiveSrc  = TradeManager.Instance.InboxItems
                .Where(x => !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId))
                .ToList();
            int totalInQueue = cancelQueue.Count + receiveSrc.Count;

            DrawSectionTitle(r.TopPartPixels(SectionTitleH), $"우편함 ({totalInQueue}건)");
            // Leaves room under the list for a RowH action button plus a 4 px gap.
            var listRect   = r.BottomPartPixels(r.height - SectionTitleH - 2f - RowH - 4f);
            var actionRect = new Rect(r.x, r.yMax - RowH, r.width, RowH);

            if (TradeManager.Instance.IsRefreshingInbox)
            {
                DrawCentered(listRect, "불러오는 중...");
            }
            else if (totalInQueue == 0)
            {
                DrawCentered(listRect, "비어있습니다.");
            }
            else
            {
                // Rows are RowH (32) tall but spaced 36 apart, so content height uses 36 per
                // entry. For example, 3 withdrawals and 2 receivable items need 180 px.
                float totalContentH = totalInQueue * 36f;
                var   viewRect      = new Rect(0f, 0f, listRect.width - 16f, totalContentH);
                Widgets.BeginScrollView(listRect, ref _inboxScroll, viewRect);

                float y = 0f;
                // Pending withdrawals are drawn first, then receivable items, sharing one running
                // y offset.
                foreach (var item in cancelQueue)
                {
                    DrawInboxRow_Cancel(new Rect(0f, y, viewRect.width, RowH), item);
                    y += 36f;
                }
                foreach (var item in receiveSrc)
                {
                    DrawInboxRow_Receive(new Rect(0f, y, viewRect.width, RowH), item);
                    y += 36f;
                }

                Widgets.EndScrollView();
            }

            // Drawn even while loading or empty; it disables itself when nothing is queued.
            DrawInboxActionButton(actionRect, cancelQueue.Count, receiveSrc.Count);
        }

        private void DrawInboxRow_Cancel(Rect r, TradeItem item)
        {
            Widgets.DrawBoxSolid(r, new Color(0.3f, 0.15f, 0.05f, 0.5f));
            Widgets.DrawBox(r);

            var icon = new Rect(r.x + 4f, r.y + 3f, 26f, 26f);
            DrawPawnIcon(icon, item.ItemData);

            Text.Anchor = TextAnchor.MiddleLeft;
            Text.Font   = GameFont.Small;
            // Label width leaves about 100 px on the right for the 46 px cancel button.
            float lw    = r.width - icon.width - 100f;
            Widgets.Label(new Rect(icon.xMax + 4f, r.y, lw, r.height), item.Label.Truncate(lw));

            GUI.color = Color.yellow;
            Text.Font = GameFont.Tiny;
            Widgets.Label(new Rect(icon.xMax + 4f, r.y + r.height * 0.55f, 90f, r.height * 0.45f), "회수 대기중");
            GUI.color   = Color.white;
            Text.Font   = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            if (Widgets.ButtonText(new Rect(r.xMax - 50f, r.y + 4f, 46f, SectionTitleH), "취소"))
                CartManager.RemoveFromCancelCart(item.TradeId);
        }

        private void DrawInboxRow_Receive(Rect r, TradeItem item)
        {
            // The checkbox mirrors receive-cart membership. A click changes only the local copy,
            // and the difference becomes an add or a remove, so the cart stays the single source
            // of the checked state.
            bool inReceiveCart = CartManager.IsInReceiveCart(item.TradeId);
            Color bg = inReceiveCart ? new Color(0.05f, 0.25f, 0.05f, 0.5f) : new Color(0.05f, 0.15f, 0.05f, 0.3f);
            Widgets.DrawBoxSolid(r, bg);
            Widgets.DrawBox(r);

            var icon = new Rect(r.x + 4f, r.y + 3f, 26f, 26f);
            DrawPawnIcon(icon, item.ItemData);

            Text.Anchor = TextAnchor.MiddleLeft;
            Text.Font   = GameFont.Small;
            float lw    = r.width - icon.width - 60f;
            Widgets.Label(new Rect(icon.xMax + 4f, r.y, lw, r.height), item.Label.Truncate(lw));

            GUI.color = Color.green;
            Text.Font = GameFont.Tiny;
            Widgets.Label(new Rect(icon.xMax + 4f, r.y + r.height * 0.55f, 90f, r.height * 0.45f), "수령 가능");
            GUI.color   = Color.white;
            Text.Font   = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;

            bool chk = inReceiveCart;
            Widgets.Checkbox(new Vector2(r.xMax - 28f, r.y + (r.height - 24f) / 2f), ref chk, 24f, false, false);
            if (chk != inReceiveCart)
            {
                if (chk) CartManager.AddToReceiveCart(item);
                else     CartManager.RemoveFromReceiveCart(item.TradeId);
            }
        }

        private void DrawInboxActionButton(Rect r, int cancelCount, int inboxCount)
        {
            // While a withdraw or receive batch runs, a status label replaces the button, so no
            // second batch can start.
            bool processing = CartProcessor.IsCancelProcessing || CartProcessor.IsReceiveProcessing;
            if (processing)
            {
                GUI.color = Color.yellow;
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(r, "처리 중...");
                GUI.color   = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            // Work means queued withdrawals or checked receive items. Receivable rows that were
            // never checked do not enable the button. The label names whichever of the two counts
            // is nonzero.
            bool hasWork = cancelCount > 0 || CartManager.ReceiveCart.Count > 0;
            GUI.enabled = hasWork;
            string lbl;
            if (cancelCount > 0 && CartManager.ReceiveCart.Count > 0)
                 lbl = $"회수 {cancelCount}건 + 수령 {CartManager.ReceiveCart.Count}건 실행";
            else if (cancelCount > 0)
                 lbl = $"회수 {cancelCount}건 실행";
            else if (CartManager.ReceiveCart.Count > 0)
                 lbl = $"수령 {CartManager.ReceiveCart.Count}건 실행";
            else lbl = "처리할 항목 없음";

            if (Widgets.ButtonText(r, lbl))
            {
                _log.Clear();
                ProcessInboxAll();
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Runs withdrawals before receives. If any withdrawal is queued, receiving waits until
        /// that batch finishes and the inbox is refreshed. Then every inbox item not being
        /// processed is added to the receive cart automatically before DoReceive runs. Only when no
        /// withdrawal is queued are the checked items received directly.
        /// </summary>
        private void ProcessInboxAll()
        {
            // Snapshots taken at click time decide which branch runs, so later cart changes do not
            // switch it.
            var cancelCopy  = CartManager.CancelCart.ToList();
            var receiveCopy = CartManager.ReceiveCart.ToList();

            if (cancelCopy.Count > 0)
            {
                CartProcessor.ProcessCancelCart(SteamId,
                    onProgress: (item, ok, msg) => _log.Add((msg, ok)),
                    onAllDone: (s, f) =>
                    {
                        MainThreadDispatcher.Enqueue(() =>
                        {
                            // Successes and failures get separate messages, and a count of 0 shows
                            // nothing.
                            if (s > 0) Messages.Message($"회수 완료: {s}건",
                                MessageTypeDefOf.PositiveEvent, historical: true);
                            if (f > 0) Messages.Message($"회수 실패: {f}건",
                                MessageTypeDefOf.RejectInput, historical: true);

                            // Uses the refresh with a callback so the auto-fill below runs only
                            // after that inbox refresh reports back.
                            TradeManager.Instance.RefreshInboxWithCallback(SteamId, () =>
                            {
                                // Applies the same processing filter as DrawInbox, so items hidden
                                // there are not queued here.
                                var autoReceive = TradeManager.Instance.InboxItems
                                    .Where(x => !TradeManager.Instance.ProcessingItemIds.Contains(x.TradeId))
                                    .ToList();
                                foreach (var item in autoReceive)
                                    CartManager.AddToReceiveCart(item);

                                // DoReceive is skipped when the cart is still empty after the
                                // auto-fill, for example when the refreshed inbox held nothing
                                // outside ProcessingItemIds.
                                if (CartManager.ReceiveCart.Count > 0) DoReceive();
                            });
                        });
                    });
            }
            else if (receiveCopy.Count > 0)
            {
                DoReceive();
            }
        }

        /// <summary>
        /// Sends the whole receive cart to CartProcessor for the current map. On completion it
        /// posts the counts and refreshes the list and inbox, like the buy path.
        /// </summary>
        private void DoReceive()
        {
            CartProcessor.ProcessReceiveCart(SteamId, Find.CurrentMap,
                onProgress: (item, ok, msg) => _log.Add((msg, ok)),
                onAllDone: (s, f) =>
                {
                    MainThreadDispatcher.Enqueue(() =>
                    {
                        if (s > 0) Messages.Message($"수령 완료: {s}건", MessageTypeDefOf.PositiveEvent,  historical: true);
                        if (f > 0) Messages.Message($"수령 실패: {f}건", MessageTypeDefOf.RejectInput,    historical: true);
                        RefreshAll();
                    });
                });
        }

        // =====================================================================
        // 푸터 (로그 + 가용 실버 표시)
        // =====================================================================
        private void DrawFooter(Rect r)
        {
            Widgets.DrawLineHorizontal(r.x, r.y, r.width);
            float iy = r.y + (r.height - 28f) / 2f;

            // Only the newest log entry is shown, truncated to 500 px.
            if (_log.Count > 0)
            {
                var last = _log.Last();
                GUI.color = last.ok ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.5f, 0.5f);
                Text.Font   = GameFont.Tiny;
                Text.Anchor = TextAnchor.MiddleLeft;
                Widgets.Label(new Rect(r.x + 8f, iy, 500f, 28f), last.msg.Truncate(500f));
                GUI.color   = Color.white;
                Text.Font   = GameFont.Small;
            }

            // Silver is read for Find.CurrentMap, the same map the buy button checks against.
            long silver = TradeManager.Instance.AvailableSilver(Find.CurrentMap);
            Text.Anchor = TextAnchor.MiddleRight;
            GUI.color   = new Color(0.8f, 0.8f, 0.8f);
            Widgets.Label(new Rect(r.xMax - 260f, iy, 250f, 28f), $"가용 실버: {silver:N0} ☿");
            GUI.color   = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        // =====================================================================
        // 공용 유틸
        // =====================================================================
        private void RefreshAll()
        {
            // Starts both refreshes. The columns show loading labels while TradeManager's
            // refreshing flags are set.
            TradeManager.Instance.RefreshList();
            TradeManager.Instance.RefreshInbox(SteamId);
        }

        /// <summary>
        /// Draws the title upper-cased in Tiny font on a dark translucent strip, then restores the
        /// shared text state.
        /// </summary>
        private static void DrawSectionTitle(Rect r, string title)
        {
            Widgets.DrawBoxSolid(r, new Color(0.1f, 0.1f, 0.1f, 0.6f));
            Text.Font   = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleLeft;
            GUI.color   = new Color(0.75f, 0.75f, 0.75f);
            Widgets.Label(new Rect(r.x + 6f, r.y, r.width - 6f, r.height), title.ToUpper());
            GUI.color   = Color.white;
            Text.Font   = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        private static void DrawCentered(Rect r, string text)
        {
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color   = Color.grey;
            Widgets.Label(r, text);
            GUI.color   = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Draws the icon of the ThingDef named by the item's defName. It returns without drawing
        /// when the data, the name or the def is missing. GetNamedSilentFail returns null for
        /// unknown names without logging an error.
        /// </summary>
        private static void DrawPawnIcon(Rect r, JObject itemData)
        {
            if (itemData == null) return;
            string defName = itemData["defName"]?.ToString();
            if (string.IsNullOrEmpty(defName)) return;
            var def = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (def == null) return;
            Widgets.ThingIcon(r, def);
        }

        // =====================================================================
        // 툴팁 로직
        // =====================================================================
        private static string GetTopSkills(JObject itemData)
        {
            // Returns an empty string on missing data or any parse error, so the card's skill line
            // just stays blank.
            if (itemData == null) return "";
            string xml = itemData["xml"]?.ToString();
            if (string.IsNullOrEmpty(xml)) return "";
            try
            {
                // With XmlResolver set to null, no external DTDs or entities are fetched while
                // loading.
                var doc = new XmlDocument { XmlResolver = null };
                // Wrapping the XML in a root element lets the stored fragment have several
                // top-level elements, which LoadXml would otherwise reject.
                doc.LoadXml("<root>" + xml + "</root>");
                // Matches li entries inside a skills element nested in another skills element, at
                // any depth.
                XmlNodeList skillNodes = doc.SelectNodes("//skills/skills/li");
                if (skillNodes == null) return "";

                var skills = new List<(string name, int level)>();
                foreach (XmlNode node in skillNodes)
                {
                    string def   = node.SelectSingleNode("def")?.InnerText ?? "";
                    string levelStr = node.SelectSingleNode("level")?.InnerText ?? "0";
                    // Skills with a level of 0, a missing level or a non-numeric level are left
                    // out.
                    if (int.TryParse(levelStr, out int lv) && lv > 0)
                        skills.Add((def, lv));
                }

                // Takes the three highest levels; OrderByDescending is stable, so ties keep XML
                // order. Example: Shooting 8, Mining 12, Cooking 3 and Melee 0 give "Mining:12
                // Shooting:8 Cooking:3".
                var top3 = skills.OrderByDescending(s => s.level).Take(3).ToList();
                return string.Join(" ", top3.Select(s => $"{s.name}:{s.level}"));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Builds a multi-line tooltip. Label, price and seller id always appear, followed by body
        /// type, xenotype, traits and skills when they are present in the XML. A parse failure
        /// leaves only the first three lines.
        /// </summary>
        private static string BuildPawnTooltip(TradeItem item)
        {
            var sb = new StringBuilder();
            sb.AppendLine(item.Label);
            sb.AppendLine($"가격: {item.Price:N0} ☿");
            sb.AppendLine($"판매자: {item.SellerId}");

            // xml 데이터에서 추가 정보 추출
            string xml = item.ItemData?["xml"]?.ToString();
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.LoadXml("<root>" + xml + "</root>");

                    // Each field is looked up anywhere in the document; a missing node yields null
                    // and its line is skipped.
                    string bodyType = doc.SelectSingleNode("//story/bodyType")?.InnerText;
                    string xenotype = doc.SelectSingleNode("//genes/xenotype")?.InnerText;

                    if (!string.IsNullOrEmpty(bodyType)) sb.AppendLine($"체형: {bodyType}");
                    if (!string.IsNullOrEmpty(xenotype))  sb.AppendLine($"이종형: {xenotype}");

                    // 특성
                    XmlNodeList traits = doc.SelectNodes("//traits/allTraits/li/def");
                    if (traits != null && traits.Count > 0)
                    {
                        var traitList = new List<string>();
                        foreach (XmlNode t in traits) traitList.Add(t.InnerText);
                        sb.AppendLine("특성: " + string.Join(", ", traitList));
                    }

                    // 스킬
                    XmlNodeList skillNodes = doc.SelectNodes("//skills/skills/li");
                    if (skillNodes != null)
                    {
                        var skills = new List<(string name, int level)>();
                        foreach (XmlNode node in skillNodes)
                        {
                            string def    = node.SelectSingleNode("def")?.InnerText ?? "";
                            string lvStr  = node.SelectSingleNode("level")?.InnerText ?? "0";
                            // Unlike the card summary, the tooltip lists every skill at level 5 or
                            // above, highest first. A pawn whose skills are all below 5 gets no
                            // skills line.
                            if (int.TryParse(lvStr, out int lv) && lv >= 5)
                                skills.Add((def, lv));
                        }
                        if (skills.Count > 0)
                            sb.AppendLine("스킬: " + string.Join(", ",
                                skills.OrderByDescending(s => s.level)
                                      .Select(s => $"{s.name} {s.level}")));
                    }
                }
                catch { }
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Needs an empty pod launcher on the current map; if none is found, a rejection message
        /// appears. If the TradeNetworkPod def does not exist, it returns without any message.
        /// </summary>
        private void TrySpawnTradePod()
        {
            var map = Find.CurrentMap;
            Building_PodLauncher launcher = PodLauncherScanner.FindEmpty(map);
            if (launcher == null)
            {
                Messages.Message("비어있는 발사대가 없습니다.", MessageTypeDefOf.RejectInput, historical: true);
                return;
            }

            var podDef = DefDatabase<ThingDef>.GetNamedSilentFail("TradeNetworkPod");
            if (podDef == null) return;

            // Spawns at the launcher's fueling port cell, wrapping the new pod thing in a
            // skyfaller so it arrives from above. The TradePodIncoming def is used when it exists,
            // otherwise the standard drop pod skyfaller.
            IntVec3 cell      = launcher.GetFuelingPortCell();
            var pod           = ThingMaker.MakeThing(podDef);
            // 전용 Skyfaller defName이 있으면 사용, 없으면 기본값 폴백
            var skyfallerDef  = DefDatabase<ThingDef>.GetNamedSilentFail("TradePodIncoming")
                                ?? ThingDefOf.DropPodIncoming;
            var skyfaller     = SkyfallerMaker.MakeSkyfaller(skyfallerDef, pod);
            GenSpawn.Spawn(skyfaller, cell, map);

            Messages.Message("Trade Pod 착륙 중. 착륙 후 폰을 적재하고 발사하세요.",
                MessageTypeDefOf.PositiveEvent, historical: true);
        }

        /// <summary>
        /// Resolves the player id. It loads a type by assembly-qualified name through reflection
        /// and calls that type's static GetSteamID; otherwise it builds a local id.
        /// </summary>
        public static class SteamIdHelper
        {
            public static string Get()
            {
                try
                {
                    var type = Type.GetType("Steamworks.SteamUser, com.rlabrecque.steamworks.net");
                    if (type != null)
                    {
                        var method = type.GetMethod("GetSteamID");
                        // If the method is missing, returns null, or anything throws, the local
                        // fallback is used instead.
                        return method?.Invoke(null, null)?.ToString() ?? Fallback();
                    }
                }
                catch { }
                return Fallback();
            }

            private static string Fallback()
            {
                // The local id is "LOCAL_" followed by the absolute hash code of the machine name
                // and user name joined together.
                string raw = Environment.MachineName + Environment.UserName;
                return "LOCAL_" + Mathf.Abs(raw.GetHashCode());
            }
        }
    }
}
