/*
 * Hides the trade network's main tab until the research project "TN_InterstellarTradeNetwork" is
 * finished; if that project def does not exist, the tab stays hidden.
 */
using RimWorld;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 메인 버튼(MainButton) 표시 여부를 연구 완료 여부에 따라 제어합니다.
    /// </summary>
    public partial class MainButtonWorker_TradeNetwork : MainButtonWorker_ToggleTab
    {
        public override bool Visible
        {
            get
            {
                // 연구 완료 여부 체크 
                ResearchProjectDef def = DefDatabase<ResearchProjectDef>.GetNamedSilentFail("TN_InterstellarTradeNetwork");
                return def != null && def.IsFinished && base.Visible;
            }
        }
    }
}
