/*
 * Sends every request the mod makes to its web-app backend. Each public method builds either a GET
 * query string (list, inbox) or a JSON POST body naming an action and carrying the shared key,
 * then hands it to SendGetAsync or SendPostAsync. Those run the blocking WebClient call on a
 * thread-pool thread. HandleResponse parses the reply and routes it to onSuccess only when its
 * "ok" flag is true. Because both callbacks run on that pool thread, callers wrap game-state work
 * in MainThreadDispatcher.Enqueue, and each public method trims the reply to what its caller
 * needs: an items array, a trade id, the whole object or nothing.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Verse;

namespace TradeNetwork
{
    /// <summary>
    /// 구글 Apps Script(GAS) REST API와 통신하는 전용 통신 모듈입니다.
    /// </summary>
    public static class GasApiClient
    {
        // The backend address and key come from the environment variables TRADENETWORK_BACKEND_URL
        // and TRADENETWORK_BACKEND_KEY when they are set, and fall back to these placeholders.
        private static readonly string GAS_URL = Environment.GetEnvironmentVariable("TRADENETWORK_BACKEND_URL") ?? "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
        
        // SECRET_KEY는 GAS에 설정된 값과 동일해야 합니다.
        private static readonly string SECRET_KEY = Environment.GetEnvironmentVariable("TRADENETWORK_BACKEND_KEY") ?? "YOUR_SECRET_KEY";

        /// <summary>
        /// 활성화된 판매 목록을 가져옵니다.
        /// </summary>
        public static void GetList(Action<JArray> onSuccess, Action<string> onError)
        {
            // The active language's folder name goes along with the request, falling back to
            // "English" when no language is active, and it is URL-escaped before entering the
            // query string.
            string lang = LanguageDatabase.activeLanguage?.folderName ?? "English";
            string url = $"{GAS_URL}?action=list&key={SECRET_KEY}&language={Uri.EscapeDataString(lang)}";
            
            SendGetAsync(url, (json) =>
            {
                // A reply with no "items" field, or a non-array value there, yields an empty array
                // rather than null, so onSuccess always receives a collection it can enumerate.
                JArray items = json["items"] as JArray ?? new JArray();
                onSuccess?.Invoke(items);
            }, onError);
        }

        /// <summary>
        /// 특정 사용자의 수령 대기함(배송 대기 중인 품목)을 가져옵니다.
        /// </summary>
        public static void GetInbox(string steamId, Action<JArray> onSuccess, Action<string> onError)
        {
            // steamId is escaped because it goes into the query string; Uri.EscapeDataString
            // throws on null, so a null id fails on the caller's thread before any request is
            // queued.
            string url = $"{GAS_URL}?action=inbox&steamId={Uri.EscapeDataString(steamId)}&key={SECRET_KEY}";

            SendGetAsync(url, (json) =>
            {
                JArray items = json["items"] as JArray ?? new JArray();
                onSuccess?.Invoke(items);
            }, onError);
        }

        /// <summary>
        /// 물품을 글로벌 거래소에 등록합니다.
        /// </summary>
        public static void Register(string sellerId, string itemDef, JObject itemData, int price, Action<string> onSuccess, Action<string> onError, string portraitBase64)
        {
            // itemData is embedded as a nested JSON object rather than a string, and
            // portraitBase64 is sent as given; TradeManager.RegisterItem passes an empty string
            // for anything but a humanlike pawn.
            JObject body = new JObject
            {
                ["action"] = "register",
                ["key"] = SECRET_KEY,
                ["sellerId"] = sellerId,
                ["itemDef"] = itemDef,
                ["portrait"] = portraitBase64,
                ["itemData"] = itemData,
                ["price"] = price,
                ["language"] = LanguageDatabase.activeLanguage?.folderName ?? "English"
            };

            SendPostAsync(body, (json) =>
            {
                // A successful reply without "tradeId" passes null to onSuccess instead of
                // failing.
                string tradeId = json["tradeId"]?.ToString();
                onSuccess?.Invoke(tradeId);
            }, onError);
        }

        /// <summary>
        /// 물품 구매를 요청합니다.
        /// </summary>
        public static void Buy(string tradeId, string buyerId, Action<JObject> onSuccess, Action<string> onError)
        {
            JObject body = new JObject
            {
                ["action"] = "buy",
                ["key"] = SECRET_KEY,
                ["tradeId"] = tradeId,
                ["buyerId"] = buyerId
            };

            SendPostAsync(body, (json) =>
            {
                onSuccess?.Invoke(json);
            }, onError);
        }

        /// <summary>
        /// 판매 취소 요청입니다.
        /// </summary>
        public static void Cancel(string tradeId, string sellerId, Action<JObject> onSuccess, Action<string> onError)
        {
            JObject body = new JObject
            {
                ["action"] = "cancel",
                ["key"] = SECRET_KEY,
                ["tradeId"] = tradeId,
                ["sellerId"] = sellerId
            };

            SendPostAsync(body, (json) =>
            {
                onSuccess?.Invoke(json);
            }, onError);
        }

        /// <summary>
        /// 배송 대기함의 물품을 인게임으로 수령 완료했음을 서버에 알립니다.
        /// </summary>
        public static void Delivered(string tradeId, string buyerId, Action onSuccess, Action<string> onError)
        {
            JObject body = new JObject
            {
                ["action"] = "delivered",
                ["key"] = SECRET_KEY,
                ["tradeId"] = tradeId,
                ["buyerId"] = buyerId
            };

            // The reply body is ignored here; only the ok check in HandleResponse decides between
            // onSuccess and onError.
            SendPostAsync(body, (_) =>
            {
                onSuccess?.Invoke();
            }, onError);
        }

        /// <summary>
        /// 조건부 거래 요청 등록 프록시입니다.
        /// </summary>
        public static void RegisterRequest(string requesterId, string title, string desc, JToken reqData, string rewardType, int rewardAmount, JToken rewardData, Action<string> onSuccess, Action<string> onError)
        {
            // The requester id travels under the "sellerId" key, the same key a sale listing uses.
            // RequestManager.CreateTradeRequest always passes 0 as rewardAmount and carries the
            // actual rewards inside rewardData.
            JObject body = new JObject
            {
                ["action"] = "register_request",
                ["key"] = SECRET_KEY,
                ["sellerId"] = requesterId,
                ["title"] = title,
                ["desc"] = desc,
                ["reqData"] = reqData,
                ["rewardType"] = rewardType,
                ["rewardAmount"] = rewardAmount,
                ["rewardData"] = rewardData,
                ["language"] = LanguageDatabase.activeLanguage?.folderName ?? "English"
            };

            SendPostAsync(body, (json) =>
            {
                string tradeId = json["tradeId"]?.ToString();
                onSuccess?.Invoke(tradeId);
            }, onError);
        }

        /// <summary>
        /// 의뢰를 이행했음을 서버에 알립니다.
        /// </summary>
        public static void FulfillRequest(string tradeId, string fulfillerId, JArray fulfilledItems, string fulfillMessage, Action<JObject> onSuccess, Action<string> onError)
        {
            // A null fulfillMessage is sent as an empty string, and the fulfilled items go under
            // the "fulfilledData" key.
            JObject body = new JObject
            {
                ["action"] = "fulfill_request",
                ["key"] = SECRET_KEY,
                ["tradeId"] = tradeId,
                ["fulfillerId"] = fulfillerId,
                ["fulfilledData"] = fulfilledItems,
                ["fulfillMessage"] = fulfillMessage ?? ""
            };

            SendPostAsync(body, (json) =>
            {
                onSuccess?.Invoke(json);
            }, onError);
        }

        /// <summary>
        /// Runs DownloadString on a thread-pool thread so the game loop never waits on the network.
        /// Any exception, whether from the network, from HTTP status or from inside onSuccess
        /// itself, is caught here and only its message reaches onError.
        /// </summary>
        private static void SendGetAsync(string url, Action<JObject> onSuccess, Action<string> onError)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (WebClient client = MakeClient())
                    {
                        string response = client.DownloadString(url);
                        HandleResponse(response, onSuccess, onError);
                    }
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex.Message);
                }
            });
        }

        /// <summary>
        /// Uses the same threading and error model as SendGetAsync. The body is serialised with
        /// JObject.ToString and posted to the base URL with a JSON content type, so the server
        /// tells actions apart by the body's "action" field.
        /// </summary>
        private static void SendPostAsync(JObject body, Action<JObject> onSuccess, Action<string> onError)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (WebClient client = MakeClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        string response = client.UploadString(GAS_URL, "POST", body.ToString());
                        HandleResponse(response, onSuccess, onError);
                    }
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex.Message);
                }
            });
        }

        /// <summary>
        /// UTF-8 is set so the outgoing body and the decoded reply keep non-ASCII text such as
        /// localized titles intact.
        /// </summary>
        private static WebClient MakeClient()
        {
            return new WebClient { Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// A reply passes three gates in order: non-blank text, a parseable JSON object, then a
        /// true "ok" field. For example, {"ok":false,"error":"sold"} reaches onError as "sold",
        /// while {"ok":true} with no other fields reaches onSuccess.
        /// </summary>
        private static void HandleResponse(string raw, Action<JObject> onSuccess, Action<string> onError)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                onError?.Invoke("서버 응답이 비어 있습니다.");
                return;
            }

            JObject json;
            try
            {
                json = JObject.Parse(raw);
            }
            catch (Exception ex)
            {
                // Only the first 200 characters of the raw reply are quoted, so a 5,000-character
                // error page adds just 200 characters to the message.
                onError?.Invoke($"JSON 파싱 실패: {ex.Message}\n원본: {raw.Substring(0, Math.Min(raw.Length, 200))}");
                return;
            }

            // A missing "ok" counts as failure. A value that cannot convert to bool throws here,
            // and that exception also ends in onError through the sender's catch.
            bool ok = json["ok"]?.ToObject<bool>() ?? false;
            if (!ok)
            {
                onError?.Invoke(json["error"]?.ToString() ?? "unknown error");
                return;
            }

            onSuccess?.Invoke(json);
        }
    }
}
