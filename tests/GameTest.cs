// Test base: one stand-in backend on a free loopback port (its address and key reach GasApiClient
// through the environment settings), the mod loaded once as the example host loads it, and a new
// game with the host's map for every test. The backend restarts empty for each test.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using RimWorld;
using TradeNetwork.Backend;
using TradeNetwork.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TradeNetwork.Tests
{
    public abstract class GameTest : IDisposable
    {
        const string Key = "test-key";
        static readonly int Port = FreePort();
        static bool loaded;
        protected readonly BackendServer backend;
        protected Map map;
        protected static string Me => SteamIdHelper.Get();
        protected const string Other = "OTHER_PLAYER";

        protected GameTest()
        {
            if (!loaded)
            {
                Environment.SetEnvironmentVariable("TRADENETWORK_BACKEND_URL", $"http://127.0.0.1:{Port}/");
                Environment.SetEnvironmentVariable("TRADENETWORK_BACKEND_KEY", Key);
                Host.LoadMods(Host.FindModRoot());
                loaded = true;
            }
            backend = new BackendServer(Port, Key);
            backend.Start();
            foreach (var w in Find.WindowStack.Windows.ToList()) w.Close();
            Messages.Live.Clear();
            CartManager.ClearBuyCart(); CartManager.ClearCancelCart(); CartManager.ClearReceiveCart();
            var tm = TradeManager.Instance;
            tm.CachedMarketItems.Clear(); tm.CachedInboxItems.Clear(); tm.ProcessingItemIds.Clear();
            tm.ListedItems.Clear(); tm.InboxItems.Clear(); tm.PendingSilverSpend = 0;
            PortraitCache.Clear();
            NewGame();
        }

        /// <summary>A new game on the host's map; waits for the game component's first refresh.</summary>
        protected void NewGame()
        {
            map = Host.StartNewGame();
            Host.PopulateMap(map);
            Until(() => !TradeManager.Instance.IsRefreshingList);
        }

        public void Dispose()
        {
            Until(() => !TradeManager.Instance.IsRefreshingList && !TradeManager.Instance.IsRefreshingInbox
                && !CartProcessor.IsBuyProcessing && !CartProcessor.IsCancelProcessing && !CartProcessor.IsReceiveProcessing);
            backend.Stop();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs frames until the condition holds or ten seconds pass.</summary>
        protected static bool Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Host.Frame();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Clicks the nth button with this label in the next frame and returns what it drew.</summary>
        protected static string Click(string label, int nth = 0)
        {
            StandInUI.PendingClick = label;
            StandInUI.PendingClickSkip = nth;
            string frame = Host.Frame();
            Assert.True(StandInUI.InputTaken, $"no button '{label}' in:\n{frame}");
            return frame;
        }

        protected static string Check(int index)
        {
            StandInUI.PendingCheckbox = index;
            string frame = Host.Frame();
            Assert.True(StandInUI.InputTaken, $"no checkbox #{index} in:\n{frame}");
            return frame;
        }

        protected static string Type(int field, string text)
        {
            StandInUI.PendingTextField = field;
            StandInUI.PendingText = text;
            return Host.Frame();
        }

        protected static void Research() =>
            Find.ResearchManager.FinishProject(DefDatabase<ResearchProjectDef>.GetNamed("TN_InterstellarTradeNetwork"));

        protected static MainTabWindow_PawnMarket OpenMarket(string tab = null)
        {
            Research();
            DefDatabase<MainButtonDef>.GetNamed("TN_TradeMarket").Worker.Activate();
            Until(() => !TradeManager.Instance.IsRefreshingList && !TradeManager.Instance.IsRefreshingInbox);
            if (tab != null) Click(tab);
            return Find.WindowStack.WindowOfType<MainTabWindow_PawnMarket>();
        }

        /// <summary>Waits for a GasApiClient call made as another player, and returns what it answered.</summary>
        protected static T Await<T>(Action<Action<T>, Action<string>> call)
        {
            T result = default;
            string error = null;
            using (var done = new ManualResetEvent(false))
            {
                call(r => { result = r; done.Set(); }, e => { error = e; done.Set(); });
                Assert.True(done.WaitOne(10000), "no reply");
            }
            Assert.True(error == null, error);
            return result;
        }

        /// <summary>A player lists a thing made on this map straight through GasApiClient (it stays on the map).</summary>
        protected static string Lists(string player, Thing thing, int price) =>
            Await<string>((ok, fail) => GasApiClient.Register(player, thing.def.defName, ThingSerializer.Serialize(thing), price, ok, fail,
                thing is Pawn p ? ThingSerializer.GetPawnPortraitBase64(p) : ""));
        protected static string OtherLists(Thing thing, int price) => Lists(Other, thing, price);

        protected static JArray InboxOf(string player) => Await<JArray>((ok, fail) => GasApiClient.GetInbox(player, ok, fail));
        protected static JArray List() => Await<JArray>((ok, fail) => GasApiClient.GetList(ok, fail));

        protected Pawn PawnNamed(string nick) => map.mapPawns.AllPawnsSpawned.First(p => p.Name?.ToStringShort == nick);
        protected int Count(string defName) => map.listerThings.AllThings.Where(t => t.def.defName == defName).Sum(t => t.stackCount);
    }
}
