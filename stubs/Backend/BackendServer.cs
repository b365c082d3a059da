// Stand-in for the mod's web-app backend: not the real service. It listens on 127.0.0.1, keeps
// listings, requests and each player's inbox in memory, and answers every call GasApiClient makes
// with {"ok":true,...} or {"ok":false,"error":...}. A call with another key is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TradeNetwork.Backend
{
    public class BackendServer
    {
        private readonly string key;
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        /// <summary>Active listings and open requests, in the order they were registered.</summary>
        private readonly List<JObject> active = new List<JObject>();
        private readonly Dictionary<string, List<JObject>> inboxes = new Dictionary<string, List<JObject>>();
        private int nextId = 1;

        public string Url { get; }

        public BackendServer(int port, string key)
        {
            this.key = key;
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Serve(HttpListenerContext context)
        {
            JObject reply;
            try
            {
                JObject call = new JObject();
                foreach (string name in context.Request.QueryString.AllKeys.Where(k => k != null))
                    call[name] = context.Request.QueryString[name];
                if (context.Request.HttpMethod == "POST")
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        call.Merge(JObject.Parse(reader.ReadToEnd()));
                lock (sync) reply = (string)call["key"] != key ? Fail("invalid key") : Handle(call);
            }
            catch (Exception ex)
            {
                reply = Fail(ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject Fail(string error) => new JObject { ["ok"] = false, ["error"] = error };

        private static JObject Ok(JObject fields = null)
        {
            var reply = new JObject { ["ok"] = true };
            if (fields != null) reply.Merge(fields);
            return reply;
        }

        private JObject Handle(JObject call)
        {
            switch ((string)call["action"])
            {
                case "list":
                    return Ok(new JObject { ["items"] = new JArray(active) });
                case "inbox":
                    return Ok(new JObject { ["items"] = new JArray(Inbox((string)call["steamId"])) });
                case "register":
                    return Ok(new JObject { ["tradeId"] = Add((string)call["itemDef"], call, call["itemData"]) });
                case "register_request":
                    var request = new JObject
                    {
                        ["title"] = call["title"], ["desc"] = call["desc"], ["reqData"] = call["reqData"],
                        ["rewardType"] = call["rewardType"], ["rewardAmount"] = call["rewardAmount"], ["rewardData"] = call["rewardData"]
                    };
                    return Ok(new JObject { ["tradeId"] = Add("TradeRequest", call, request) });
                case "buy":
                    return Buy(call);
                case "cancel":
                    return Cancel(call);
                case "delivered":
                    return Inbox((string)call["buyerId"]).RemoveAll(e => (string)e["tradeId"] == (string)call["tradeId"]) > 0
                        ? Ok() : Fail("not in this player's inbox");
                case "fulfill_request":
                    return Fulfill(call);
                default:
                    return Fail("unknown action");
            }
        }

        private string Add(string itemDef, JObject call, JToken itemData)
        {
            string tradeId = NewId();
            active.Add(new JObject
            {
                ["tradeId"] = tradeId, ["itemDef"] = itemDef, ["sellerId"] = call["sellerId"],
                ["portrait"] = call["portrait"] ?? "", ["price"] = call["price"] ?? 0, ["itemData"] = itemData
            });
            return tradeId;
        }

        private string NewId() => (nextId++).ToString("x8");

        private List<JObject> Inbox(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) throw new ArgumentException("steamId is missing");
            if (!inboxes.TryGetValue(steamId, out var inbox)) inboxes[steamId] = inbox = new List<JObject>();
            return inbox;
        }

        private JObject Find(JObject call) => active.FirstOrDefault(e => (string)e["tradeId"] == (string)call["tradeId"]);

        /// <summary>Puts a bundle of the given things into a player's inbox, when there are any.</summary>
        private void SendBundle(string steamId, string itemDef, JToken things, string sellerId, string note = null)
        {
            var items = things as JArray ?? (things is JObject ? new JArray(things) : new JArray());
            if (items.Count == 0) return;
            var data = new JObject { ["type"] = "Bundle", ["items"] = items };
            if (!string.IsNullOrEmpty(note)) data["fulfillMessage"] = note;
            Inbox(steamId).Add(new JObject { ["tradeId"] = NewId(), ["itemDef"] = itemDef, ["sellerId"] = sellerId, ["portrait"] = "", ["price"] = 0, ["itemData"] = data });
        }

        private JObject Buy(JObject call)
        {
            var entry = Find(call);
            if (entry == null || (string)entry["itemDef"] == "TradeRequest") return Fail("this listing is no longer for sale");
            active.Remove(entry);
            Inbox((string)call["buyerId"]).Add(entry);
            return Ok();
        }

        private JObject Cancel(JObject call)
        {
            var entry = Find(call);
            if (entry == null) return Fail("this listing is no longer active");
            if ((string)entry["sellerId"] != (string)call["sellerId"]) return Fail("only the seller can withdraw it");
            active.Remove(entry);
            bool isRequest = (string)entry["itemDef"] == "TradeRequest";
            SendBundle((string)entry["sellerId"], "CancelRefund", isRequest ? entry["itemData"]?["rewardData"] : entry["itemData"], (string)entry["sellerId"]);
            return Ok();
        }

        private JObject Fulfill(JObject call)
        {
            var request = Find(call);
            if (request == null || (string)request["itemDef"] != "TradeRequest") return Fail("this request is no longer open");
            active.Remove(request);
            string requester = (string)request["sellerId"], fulfiller = (string)call["fulfillerId"];
            SendBundle(requester, "FulfilledItems", call["fulfilledData"], fulfiller, (string)call["fulfillMessage"]);
            SendBundle(fulfiller, "ItemReward", request["itemData"]?["rewardData"], requester);
            return Ok();
        }
    }
}
