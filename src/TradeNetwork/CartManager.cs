/*
 * Holds three separate in-memory lists of trade items: one waiting to be bought, one waiting to be
 * cancelled and one waiting to be received. They are static, so they are shared by every caller
 * for the life of the process. Each list matches entries by TradeId, so adding an id that is
 * already present does nothing, and removing an id drops every entry with it. Callers read the
 * lists through read-only views, and CartProcessor copies a list at the start of a run and removes
 * entries as it settles them.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 3가지 독립적 장바구니 시스템 통합 관리 (연속 처리는 CartProcessor에서 담당)
    /// - BuyCart: 구매 예약 (구매 승인 대기)
    /// - CancelCart: 취소 예약 (취소 처리 대기)
    /// - ReceiveCart: 수령 예약 (배달 대기)
    /// </summary>
    public static class CartManager
    {
        // 3가지 독립적 장바구니
        private static readonly List<TradeItem> _buyCart = new List<TradeItem>();
        private static readonly List<TradeItem> _cancelCart = new List<TradeItem>();
        private static readonly List<TradeItem> _receiveCart = new List<TradeItem>();

        // 읽기 전용 접근
        public static IReadOnlyList<TradeItem> BuyCart => _buyCart;
        public static IReadOnlyList<TradeItem> CancelCart => _cancelCart;
        public static IReadOnlyList<TradeItem> ReceiveCart => _receiveCart;

        #region 구매 장바구니

        /// <summary>
        /// Compares TradeId only, so two different TradeItem objects with the same id count as one
        /// cart entry.
        /// </summary>
        public static bool IsInBuyCart(string tradeId) =>
            _buyCart.Any(x => x.TradeId == tradeId);

        /// <summary>
        /// If the id is already in the cart the call is a no-op, so the existing entry and its
        /// price stay as they were.
        /// </summary>
        public static void AddToBuyCart(TradeItem item)
        {
            if (!IsInBuyCart(item.TradeId))
                _buyCart.Add(item);
        }

        public static void RemoveFromBuyCart(string tradeId)
        {
            // RemoveAll drops every entry with this id and does nothing when none matches.
            _buyCart.RemoveAll(x => x.TradeId == tradeId);
        }

        #endregion

        #region 취소 장바구니

        public static bool IsInCancelCart(string tradeId) =>
            _cancelCart.Any(x => x.TradeId == tradeId);

        public static void AddToCancelCart(TradeItem item)
        {
            if (!IsInCancelCart(item.TradeId))
                _cancelCart.Add(item);
        }

        public static void RemoveFromCancelCart(string tradeId)
        {
            _cancelCart.RemoveAll(x => x.TradeId == tradeId);
        }

        #endregion

        #region 수령 장바구니

        public static bool IsInReceiveCart(string tradeId) =>
            _receiveCart.Any(x => x.TradeId == tradeId);

        public static void AddToReceiveCart(TradeItem item)
        {
            if (!IsInReceiveCart(item.TradeId))
                _receiveCart.Add(item);
        }

        public static void RemoveFromReceiveCart(string tradeId)
        {
            _receiveCart.RemoveAll(x => x.TradeId == tradeId);
        }

        #endregion

        #region 통합 관리

        /// <summary>
        /// Clearing a list does not stop a CartProcessor run that is already going, because that
        /// run works through its own copy taken at start.
        /// </summary>
        public static void ClearBuyCart() => _buyCart.Clear();
        public static void ClearCancelCart() => _cancelCart.Clear();
        public static void ClearReceiveCart() => _receiveCart.Clear();

        /// <summary>현재 은 합계 (구매 장바구니)</summary>
        public static int BuyCartTotalPrice => _buyCart.Sum(x => x.Price);

        /// <summary>개수 카운트</summary>
        public static int CancelCartCount => _cancelCart.Count;
        public static int ReceiveCartCount => _receiveCart.Count;

        #endregion
    }
}
