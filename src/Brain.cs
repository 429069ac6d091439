using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace KORA
{
    /// Natural-language brain. Supports Ollama (/api/chat, native tools) and
    /// any OpenAI-compatible API (Gemini, OpenAI) with function tools. Never
    /// blocks the game: requests run in a coroutine.
    public static class Brain
    {
        // kept bounded so one request can never loop forever
        const int MaxRounds = 6;
        /// <summary>
        /// This counts merged user/assistant turns, not log lines.
        /// </summary>
        const int HistoryEntries = 12;
        const int ActionMemory = 8;
        const int MaxPending = 3;
        // used when the user never configured a fallback for the Google endpoint
        const string GoogleFallback = "gemini-3.5-flash-lite, gemma-4-31b-it";

        static readonly Dictionary<string, List<string>> actions =
            new Dictionary<string, List<string>>();   // tools run, per log
        public static string Provider = "off";   // off | ollama | openai
        public static string Url = "";
        public static string Model = "";
        public static string Key = "";
        public static bool Busy;
        /// <summary>
        /// This is reset to true on every Configure and Apply.
        /// </summary>
        static bool thinkParam = true;

        // last config used with each provider, so switching never loses it
        static readonly Dictionary<string, string[]> slots =
            new Dictionary<string, string[]>();

        public static bool Enabled
        {
            get { return Provider == "ollama" || Provider == "openai"; }
        }

        /// what the HUD should show: the model that actually answers lately
        /// (falls back in real time when the main model hits its free limit)
        public static string Label
        {
            get
            {
                if (!Enabled) return "명령 모드";
                // lastModel is shown only while it still belongs to the current chain, so a model
                // from an older setting is never displayed.
                return lastModel != null && Provider == "openai"
                    && (lastModel == Model || Fallback.Contains(lastModel))
                    ? lastModel : Model;
            }
        }

        /// ordered fallback list (comma separated ids), OpenAI-compatible only
        public static string Fallback = "";

        // --- configuration ---------------------------------------------------

        public static void Load(ConfigNode node)
        {
            Provider = (node.GetValue("llm") ?? "off").ToLowerInvariant();
            Model = node.GetValue("llmModel") ?? "qwen3:8b";
            Key = node.GetValue("llmKey") ?? "";
            Url = NormalizeUrl(node.GetValue("llmUrl"));
            Fallback = node.GetValue("llmFallback")
                ?? (Url.Contains("googleapis.com") ? GoogleFallback : "");
            slots.Clear();
            foreach (string p in new[] { "ollama", "openai" })
            {
                string u = node.GetValue("llmUrl_" + p);
                string m = node.GetValue("llmModel_" + p);
                // A provider gets a slot only if at least one of its two keys was stored.
                if (u != null || m != null)
                    slots[p] = new[]
                    {
                        Uri.UnescapeDataString(u ?? ""),
                        m ?? ""
                    };
            }
        }

        /// current model, then each fallback once, in order
        static List<string> Chain()
        {
            List<string> list = new List<string>();
            list.Add(Model);
            // Fallback models apply to the OpenAI-compatible provider only. Ollama always uses
            // Model alone.
            if (Provider != "openai") return list;
            foreach (string s in Fallback.Split(','))
            {
                string id = s.Trim();
                // Blank and repeated ids are skipped. For example, Model "a" with Fallback "a,
                // b,,c" gives a, b, c.
                if (id.Length > 0 && !list.Contains(id)) list.Add(id);
            }
            return list;
        }

        /// Takes a model off the fallback chain for a while (until its free
        /// daily quota resets, a minute, half a day or 30 seconds) and gives
        /// the reason to show. False when the error is not worth a switch.
        static bool CoolDown(string model, string err, out string why)
        {
            why = null;
            DateTime now = DateTime.UtcNow;
            DateTime until;
            if (err.StartsWith("HTTP 429") || err.Contains("RESOURCE_EXHAUSTED"))
            {
                if (Regex.IsMatch(err, "PerDay|per day|daily", RegexOptions.IgnoreCase))
                {
                    // daily window resets at the next midnight Pacific (~08:00 UTC)
                    why = "오늘 무료 한도 소진";
                    // UTC midnight plus 8 hours. At 10:00 UTC this gives 08:00 the next day, and
                    // at 03:00 UTC it gives 08:00 the same day.
                    until = now.Date.AddHours(8);
                    if (until <= now) until = until.AddDays(1);
                }
                else
                {
                    why = "분당 한도 초과 (1분 휴식)";
                    until = now.AddSeconds(60);
                }
            }
            else if (err.StartsWith("HTTP 404") || err.Contains("model name format"))
            {
                why = "모델 이름 오류 (settings.cfg 확인)";
                until = now.AddHours(12);
            }
            else if (Regex.IsMatch(err, @"^HTTP 5\d\d")
                || err.ToLowerInvariant().Contains("timed out")
                || err.Contains("Request timeout"))
            {
                why = err.StartsWith("HTTP 503") ? "서버 혼잡 (30초 뒤 복귀)"
                    : "서버 오류 (30초 뒤 복귀)";
                until = now.AddSeconds(30);
            }
            else return false;

            // Cooldowns are keyed by model id, so one resting model does not block the others.
            cooldown[model] = until;
            return true;
        }

        // last model that actually answered, for the HUD
        static string lastModel;
        static readonly Dictionary<string, DateTime> cooldown =
            new Dictionary<string, DateTime>();

        static string DefaultModel(string provider)
        {
            return provider == "openai" ? "gemini-3.1-flash-lite" : "qwen3:8b";
        }

        /// empty means the provider's default; a missing scheme is added
        static string NormalizeUrl(string raw)
        {
            // Save writes URLs with Uri.EscapeDataString, so they are unescaped on the way in.
            string u = Uri.UnescapeDataString((raw ?? "").Trim());
            // An empty value, or one ending in ':', means the provider's default URL.
            if (u.Length == 0 || u.EndsWith(":")) return DefaultUrl(Provider);
            if (u.Contains("://")) return u;
            return (Provider == "openai" ? "https://" : "http://") + u;
        }

        public static void Save(ConfigNode node)
        {
            node.SetValue("llm", Provider, true);
            node.SetValue("llmUrl", Uri.EscapeDataString(Url), true);
            node.SetValue("llmModel", Model, true);
            node.SetValue("llmKey", Key, true);
            node.SetValue("llmFallback", Fallback, true);
            // The active provider's URL and model are stored in its slot before slots are written.
            // "off" never gets a slot.
            if (Enabled) slots[Provider] = new[] { Url, Model };
            foreach (KeyValuePair<string, string[]> e in slots)
            {
                node.SetValue("llmUrl_" + e.Key, Uri.EscapeDataString(e.Value[0]), true);
                node.SetValue("llmModel_" + e.Key, e.Value[1], true);
            }
        }

        static string DefaultUrl(string provider)
        {
            return provider == "openai"
                ? "https://generativelanguage.googleapis.com/v1beta/openai"
                : "http://127.0.0.1:11434";
        }

        static readonly string[, ] ToolNames =
        {
            { "launch_to_orbit", "궤도 발사" },
            { "execute_maneuver", "노드 실행" },
            { "change_orbit", "궤도 변경" },
            { "circularize", "원궤도화" },
            { "set_throttle", "스로틀 조절" },
            { "set_device", "장치 조작" },
            { "get_resources", "자원 확인" },
            { "get_status", "상태 확인" },
            { "action_group", "액션 그룹" },
            { "set_personality", "성격 설정" },
            { "point", "방향 고정" },
            { "stage", "스테이지 분리" },
            { "land", "자동 착륙" },
            { "abort", "중단" },
            { "plan_transfer", "전이 계획" },
            { "warp_to", "시간 가속" }
        };

        public static string Configure(string provider, string model)
        {
            if (provider == null)
                return Enabled
                    ? "두뇌: " + Provider + " / " + Model + " (" + Url + "). 끄려면 /llm off"
                    : "명령 모드 (LLM 꺼짐). 켜려면 /llm ollama qwen3:8b";
            if (provider != "off" && provider != "ollama" && provider != "openai")
                return "예: /llm ollama qwen3:8b, /llm openai gemini-3.1-flash-lite, /llm off";
            // The outgoing provider's setup is parked in its slot. The incoming one gets its saved
            // URL and model, or the defaults for any empty part.
            if (provider != Provider)   // switching providers keeps each one's own setup
            {
                if (Enabled) slots[Provider] = new[] { Url, Model };
                string[] saved;
                bool had = slots.TryGetValue(provider, out saved);
                Url = had && saved[0].Length > 0 ? saved[0] : DefaultUrl(provider);
                Model = had && saved[1].Length > 0 ? saved[1] : DefaultModel(provider);
            }
            Provider = provider;
            // A model named in the command overrides the one restored from the slot.
            if (!string.IsNullOrEmpty(model)) Model = model;
            // A new setup gets the Ollama think flag tried again.
            thinkParam = true;
            KORACore.SaveSettings();

            if (!Enabled) return "LLM을 껐습니다. 명령 모드로 동작합니다.";
            // The setting is saved anyway. Only the warmup is skipped until a key exists.
            if (Provider == "openai" && Key.Length == 0)
                return "OpenAI 호환 API는 키가 필요합니다. " +
                    "GameData/KORA/PluginData/settings.cfg 의 llmKey 에 넣어 주세요.";
            Warmup();
            return "두뇌 연결: " + Provider + " / " + Model + ".";
        }

        // --- prompt ----------------------------------------------------------

        static string SystemPrompt(string userText, float[] qv, string skillGuide)
        {
            return
                "You are KORA, the onboard AI robot of a KSP (Kerbal Space Program) ship. Help the pilot.\n" +
                "Style: concise, calm, courteous like a professional flight officer. " +
                "Reply in the user's language, 1-3 sentences. In Korean always use polite 존댓말 (~습니다/~요), never 반말. No emoji. " +
                "Humor " + KORACore.Humor + "% (0 none, 100 sarcastic every time). " +
                (KORACore.TalkMode ? "CHAT MODE: just talk. You have no ship control now; if asked to act, say chat mode is on and /talk turns it off. " : "") +
                "Honesty " + KORACore.Honesty + "% (never lie about safety facts).\n" +
                "Rules:\n" +
                "- Take numbers only from [STATUS] or tools. Never invent numbers; if a needed number is missing, say you don't have that data.\n" +
                "- To control the ship you MUST call a tool. Never claim an action you did not call.\n" +
                "- Never mention /y unless a tool just returned needs_confirm.\n" +
                "- Can't refuel, repair or add parts: say so.\n" +
                "- During a mission the flight computer flies; don't tell the user to fly. Missions report progress themselves.\n" +
                "- Not in orbit yet and wants orbit -> launch_to_orbit. circularize/change_orbit only when already in orbit.\n" +
                "- Multi-step goals (e.g. going to Mun from the pad): call the tool for the first step yourself, and say the plan in one sentence. Never ask the user to run a tool or mention tool names.\n" +
                "- dv from the ground = ascent to orbit (~3400 at Kerbin) + the rest. Compare the total with remaining dv.\n" +
                "- Units: km (m below 1km), m/s. KSP world, not real space ('달' = Mun).\n" +
                skillGuide + (qv != null ? Router.Knowledge(qv) : KspFacts(userText)) +
                "Example: \"연료 8%입니다. 걸어서 돌아가실 생각이 아니면 지금 결정하셔야 합니다.\"" +
                LiveStatus() + ActionLog();
        }

        /// only for dv / transfer questions, so it costs nothing otherwise.
        static string KspFacts(string userText)
        {
            if (!Regex.IsMatch(userText ?? "",
                @"dv|δv|델타|Δv|mun|뮨|문|달|minmus|민무스|duna|듀나|eve|이브|jool|쥴|줄|laythe|moho|모호|dres|드레스|eeloo|일루|행성|위성|가려면|가고|갈\s*수|얼마나|필요",
                RegexOptions.IgnoreCase)) return "";
            return "Stock dv (m/s, approx): Kerbin surface->LKO(80km) 3400. " +
                "LKO->Mun transfer 860, capture 310, land 580. " +
                "LKO->Minmus 930, capture 160, land 180. " +
                "LKO->Kerbin escape 950; then Duna +130, capture 250, land ~1450 (less with chutes). " +
                "Eve +90 after escape; Eve ascent ~8000. " +
                "After escape intercepts: Moho +760, Dres +610, Jool +980, Eeloo +1140. " +
                "Jool capture ~160 (low orbit ~2600 more, aerobraking helps); Laythe/Tylo/Vall need several hundred to 1000+ more. " +
                "Kerbin radius 600km, atmosphere 70km. " +
                "Compare with the ship's remaining dv in [STATUS]. Modded planets: say you don't know.\n";
        }

        /// Memory is per game: one flight's log never shows up in another
        /// save, even though the brain survives the switch.
        static void Remember(string tool, string args, string result)
        {
            string key = KORACore.LogKeyNow;
            List<string> seq;
            if (!actions.TryGetValue(key, out seq)) actions[key] = seq = new List<string>();
            // Each result is clipped to 120 characters to keep the prompt short.
            seq.Add(tool + " " + args + " → " + Short(result));
            // Only the last ActionMemory entries are kept. The oldest is dropped first.
            if (seq.Count > ActionMemory) seq.RemoveAt(0);
        }

        /// What actually ran this session, nothing else: without it the model
        /// cannot resolve "그거" / "아까" and may redo or invent a tool.
        static string ActionLog()
        {
            List<string> seq;
            if (!actions.TryGetValue(KORACore.LogKeyNow, out seq) || seq.Count == 0) return "";
            return "\n[DONE] tools actually run, oldest first (anything else was NOT done; use this for '그거'/'아까'):\n- "
                + string.Join("\n- ", seq.ToArray());
        }

        /// prompt has no persistent memory, so without the vessel state the
        /// model happily invents numbers
        static string LiveStatus()
        {
            string reason;
            Vessel v = KORACore.Controllable(out reason);
            // With no controllable vessel, the reason is given instead, so the model does not
            // invent state.
            if (v == null) return "\n[STATUS] " + reason;
            return "\n[STATUS] (fresh) " + Telemetry.Report(v)
                + " 진행 중 임무: " + (MissionRunner.Busy ? MissionRunner.Current.Name + " (자동 비행 중)" : "없음")
                + ". 비행 컴퓨터: " + (MechJebBridge.Available(v) ? "MechJeb" : "KORA 자체") + ". "
                + DockStatus(v)
                + Context.Build(v);
        }

        static string DockStatus(Vessel v)
        {
            int ports = 0, docked = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                List<ModuleDockingNode> docks = v.parts[i].Modules.GetModules<ModuleDockingNode>();
                for (int k = 0; k < docks.Count; k++)
                {
                    ports++;
                    if (docks[k].state != null && docks[k].state.StartsWith("Docked")) docked++;
                }
            }
            if (ports == 0) return "도킹 포트: 없음.";
            // Halves the docked-port count, rounding up, so each joint counts once even when both
            // of its ports are in this vessel's parts. For example, 4 docked ports report 2
            // joints, and 3 also report 2.
            return "도킹 포트 " + ports + "개 중 " + (docked / 2 + (docked % 2)) + "곳 도킹됨 ("
                + (docked > 0 ? "도킹 상태" : "도킹 안 됨") + "), 기체 부품 " + v.parts.Count + "개, KORA 코어 "
                + ModuleKORA.CoreCount(v) + "개.";
        }

        static List<object> BuildMessages(ChatEntry entry, float[] qv, string skillGuide)
        {
            string userText = entry.Text;
            List<object> messages = new List<object>();
            messages.Add(Json.Obj("role", "system",
                "content", SystemPrompt(userText, qv, skillGuide)));

            // Walk back from this entry through the recent log, newest first,
            // so queued turns still see their neighbours.
            List<ChatEntry> log = KORACore.Log;
            int self = log.LastIndexOf(entry);
            // An entry missing from the log falls back to the newest line.
            if (self < 0) self = log.Count - 1;
            List<string> roles = new List<string>();
            List<string> contents = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            for (int i = self; i >= 0 && roles.Count < HistoryEntries; i--)
            {
                string text = log[i].Text;
                // These prefixes mark status lines, such as the model-switch notice Run posts with
                // "[두뇌]". They were never model turns.
                if (text.StartsWith("[MechJeb]") || text.StartsWith("[두뇌]")) continue;
                bool mine = log[i].Who == "나";
                // Only replies are de-duplicated. The user repeating the same words still gives
                // separate turns.
                if (!mine && !seen.Add(text)) continue;   // a repeated reply counts once
                string role = mine ? "user" : "assistant";
                // Chat alternation must be strict: two same-role turns in a
                // row make Gemini reject the request outright.
                if (roles.Count > 0 && roles[0] == role)
                    contents[0] = text + "\n" + contents[0];
                else { roles.Insert(0, role); contents.Insert(0, text); }
            }
            // no leading assistant turn (gemma etc. reject it)
            while (roles.Count > 1 && roles[0] != "user")
            { roles.RemoveAt(0); contents.RemoveAt(0); }
            // always end on the current request
            if (roles.Count == 0 || roles[roles.Count - 1] != "user")
            { roles.Add("user"); contents.Add(userText); }
            for (int i = 0; i < roles.Count; i++)
                messages.Add(Json.Obj("role", roles[i], "content", contents[i]));
            return messages;
        }

        // --- main entry ------------------------------------------------------

        public static void Ask(ChatEntry entry)
        {
            if (Busy)
            {
                // At most MaxPending inputs wait. Anything beyond that is dropped with a notice.
                if (pending.Count >= MaxPending)
                {
                    KORACore.Say("말씀이 밀려 있습니다. 앞의 것부터 처리할게요.");
                    return;
                }
                pending.Enqueue(entry);   // answered in order, no more dropped input
                return;
            }
            Busy = true;
            // Router.Init is called before the coroutine starts, so the router can be ready for
            // the local match.
            Router.Init();      // the local match must not wait for the skill guide
            KORABootstrap.Instance.StartCoroutine(Guard(Run(entry)));
        }

        /// Drop queued inputs (game switch: they must not replay in the next
        /// save).
        public static void ClearPending()
        {
            pending.Clear();
        }

        /// load the model now so the first real request does not wait for a
        /// cold disk load
        public static void Warmup()
        {
            Router.Init();
            // Ollama loads the model when it gets a generate request with an empty prompt.
            // keep_alive keeps it loaded for 30 minutes.
            if (Provider != "ollama") return;   // openai-compatible APIs are stateless
            string body = Json.Serialize(Json.Obj(
                "model", Model, "prompt", "", "keep_alive", "30m"));
            string endpoint = Url.TrimEnd('/') + "/api/generate";
            KORABootstrap.Instance.StartCoroutine(Post(endpoint, body, 180,
                delegate(string text, string err)
                {
                    if (err != null)
                        KORACore.Say("두뇌(Ollama) 연결 실패: " + err + " — 명령 모드로 동작합니다.");
                }));
        }

        /// a launch is worth prompting even if the user only named the tool
        /// instead of speaking the command
        static string MentionedConfirmTool(string say)
        {
            return say.ToLowerInvariant().Contains("launch_to_orbit")
                ? "launch_to_orbit" : null;
        }

        /// Internal tool names have no place in the chat: Korean particles
        /// stay tied to the name that used to precede them, so the replacement
        /// has to pick 을/를 and 이/가 to match the Korean syllable the tool
        /// now ends with.
        static string HumanizeToolNames(string say)
        {
            for (int n = 0; n < ToolNames.GetLength(0); n++)
            {
                // Only snake_case ids are replaced, so plain words like "point" or "land" in a
                // reply stay as they are.
                if (ToolNames[n, 0].IndexOf('_') < 0) continue;   // only snake_case ids are internal
                string name = ToolNames[n, 1];
                say = Regex.Replace(say,
                    @"(?<![A-Za-z_])" + ToolNames[n, 0] + @"(?![A-Za-z_])\s?(을|를|이|가|은|는)?",
                    delegate(Match m)
                    {
                        return name
                            + (m.Groups[1].Success ? Particle(name, m.Groups[1].Value)
                                : m.Value.EndsWith(" ") ? " " : "");
                    });
            }
            return say;
        }

        static string Particle(string word, string p)
        {
            char c = word[word.Length - 1];
            // Hangul syllables run from U+AC00 to U+D7A3 in blocks of 28, one per final consonant,
            // and index 0 means no final consonant. For example, '사' is 0xC0AC, and 0x14AC = 5292
            // = 28 × 189, so it has none and takes 를. '정' gives 7189 % 28 = 21, so it takes 을. A
            // non-Hangul last character counts as having no final consonant.
            bool batchim = c >= '\uAC00' && c <= '\uD7A3' && (c - 0xAC00) % 28 != 0;
            if (p == "을" || p == "를") return batchim ? "을" : "를";
            if (p == "이" || p == "가") return batchim ? "이" : "가";
            return batchim ? "은" : "는";
        }

        /// settings window: full apply, no restart
        public static void Apply(string provider, string url, string model,
                                 string fallback, string newKey)
        {
            if (Enabled) slots[Provider] = new[] { Url, Model };
            Provider = provider;
            Url = NormalizeUrl(url);
            Model = model.Trim();
            Fallback = fallback.Trim();
            if (!string.IsNullOrEmpty(newKey)) Key = newKey.Trim();
            // A new setup starts with no resting models, no noThink entries and no HUD model
            // carried over.
            cooldown.Clear();
            noThink.Clear();
            lastModel = null;
            thinkParam = true;
            KORACore.SaveSettings();
            if (Enabled) Warmup();
        }

        /// current model plus the ordered fallback list
        public static List<string> ChainFor(string provider, string model,
                                            string fallback)
        {
            List<string> list = new List<string>();
            // Unlike Chain, an empty model is left out, so the list can be empty.
            if (model.Trim().Length > 0) list.Add(model.Trim());
            if (provider != "openai") return list;
            foreach (string s in fallback.Split(','))
            {
                string id = s.Trim();
                if (id.Length > 0 && !list.Contains(id)) list.Add(id);
            }
            return list;
        }

        /// chat bubble text for a tool result: never the raw needs_confirm
        /// protocol or error prefix.
        static string UserLine(string result)
        {
            // Only the question after the protocol prefix is shown to the pilot.
            if (result.StartsWith(LlmTools.NeedsConfirm))
                return result.Substring(LlmTools.NeedsConfirm.Length);
            // 7 is the length of "error: ".
            if (result.StartsWith("error: ")) return result.Substring(7);
            return result;
        }

        /// Models that refused the reasoning_effort parameter: it is not sent
        /// to them again instead of failing every request.
        static readonly HashSet<string> noThink = new HashSet<string>();

        /// reply length cap
        const int MaxReply = 400;

        /// model ids that are not plain chat models
        static readonly Regex NotChat = new Regex(
            @"tts|image|imagen|audio|live|embed|aqa|veo|native|robotics|"
            + @"computer-use|lyria|antigravity|deep-research|transcribe|banana|omni",
            RegexOptions.IgnoreCase);

        class Reply
        {
            public Dictionary<string, object> AssistantMessage;
            public string Content = "";
            public readonly List<string> CallIds = new List<string>();
            public readonly List<string> CallNames = new List<string>();
            public readonly List<Dictionary<string, object>> CallArgs =
                new List<Dictionary<string, object>>();
        }

        static string Short(string s)
        {
            // For example, a 200-character string becomes its first 120 characters followed by
            // "…".
            return s.Length <= 120 ? s : s.Substring(0, 120) + "…";
        }

        /// chat endpoint of the current provider
        static string Endpoint()
        {
            string b = Url.TrimEnd('/');
            return Provider == "openai" ? b + "/chat/completions" : b + "/api/chat";
        }

        static string RequestBody(List<object> messages, string model,
                                  List<object> tools)
        {
            Dictionary<string, object> body = Json.Obj(
                "model", model, "messages", messages);
            // The tools field is omitted when there are none, including in chat mode.
            if (tools != null && tools.Count > 0) body["tools"] = tools;
            if (Provider == "ollama")
            {
                body["stream"] = false;
                body["keep_alive"] = "30m";
                body["options"] = Json.Obj(
                    "temperature", 0.4, "num_ctx", 8192, "num_predict", MaxReply);
                // thinkParam becomes false after an Ollama server rejects the flag, and then the
                // field is no longer sent.
                if (thinkParam) body["think"] = false;
            }
            else
            {
                body["temperature"] = 0.4;
                // reasoning_effort is sent to every model except those that already refused it
                // with HTTP 400.
                if (!noThink.Contains(model)) body["reasoning_effort"] = "none";
            }
            return Json.Serialize(body);
        }

        /// While a later model in the chain is still available, give up after
        /// 30s and switch; the last usable model (and Ollama) gets 120s.
        static int TimeoutFor(string model)
        {
            if (Provider != "openai") return 120;
            List<string> chain = Chain();
            // A model not in the chain gives IndexOf -1, so nx starts at 0, the loop never runs
            // and the timeout is 120. Otherwise the first later model that is not resting is
            // enough to make it 30.
            for (int nx = chain.IndexOf(model) + 1; nx > 0 && nx < chain.Count; nx++)
            {
                DateTime until;
                if (!cooldown.TryGetValue(chain[nx], out until)
                    || DateTime.UtcNow >= until) return 30;
            }
            return 120;
        }

        /// Cuts an overlong reply at the last sentence end before the cap.
        static string TrimReply(string s)
        {
            if (s.Length <= MaxReply) return s;
            int end = -1;
            // The scan only looks between the cap and a third of it, indexes 400 down to 134.
            // Index 400 exists because the length is already over 400. For example, a
            // 500-character reply with its last '.' at index 350 is cut to 351 characters. With no
            // sentence end in that range, it is hard-cut at 400 with "…".
            for (int n = MaxReply; n > MaxReply / 3; n--)
            {
                char c = s[n];
                if (c == '.' || c == '!' || c == '?' || c == '\n' || c == '。')
                { end = n + 1; break; }
            }
            return (end > 0 ? s.Substring(0, end) : s.Substring(0, MaxReply) + "…").Trim();
        }

        static Reply ParseReply(string text)
        {
            object root = Json.Parse(text);
            Reply r = new Reply();
            Dictionary<string, object> msg = (Provider == "openai"
                ? Json.Path(root, "choices", 0, "message")
                : Json.Path(root, "message")) as Dictionary<string, object>;
            if (msg == null) throw new FormatException("message 없음");
            r.Content = Json.Path(msg, "content") as string ?? "";
            List<object> calls = Json.Path(msg, "tool_calls") as List<object>;
            if (calls == null || calls.Count == 0) return r;
            // The assistant turn is echoed with its tool_calls, so the tool results added after it
            // have calls to refer to in the next round.
            r.AssistantMessage = Json.Obj("role", "assistant",
                "content", r.Content, "tool_calls", calls);
            for (int i = 0; i < calls.Count; i++)
            {
                string name = Json.Path(calls[i], "function", "name") as string;
                // Gemini/OpenAI: arguments is a JSON string; Ollama: an object
                object raw = Json.Path(calls[i], "function", "arguments");
                string rs = raw as string;
                // An empty arguments string becomes an empty dictionary, not a parse error.
                if (rs != null) raw = rs.Trim().Length > 0 ? Json.Parse(rs) : null;
                r.CallNames.Add(name ?? "");
                r.CallArgs.Add(raw as Dictionary<string, object> ?? new Dictionary<string, object>());
                // Without an id from the provider, a positional id is made, such as "call_0" or
                // "call_1".
                r.CallIds.Add(Json.Path(calls[i], "id") as string ?? ("call_" + i));
            }
            return r;
        }

        static readonly Queue<ChatEntry> pending = new Queue<ChatEntry>();

        static IEnumerator Guard(IEnumerator inner)
        {
            // C# cannot yield inside a try that has a catch, so the inner coroutine is stepped by
            // hand. That way one exception ends only this request. Busy is still cleared, and the
            // next queued entry still starts.
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) break;
                    current = inner.Current;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    KORACore.Say("생각 회로에 오류가 났습니다. 다시 말씀해 주세요.");
                    break;
                }
                yield return current;
            }
            Busy = false;
            if (pending.Count > 0) Ask(pending.Dequeue());
        }

        static IEnumerator Run(ChatEntry entry)
        {
            string userText = entry.Text;
            // --- local path ---------------------------------------------
            // When the router is ready, the request is embedded and matched
            // against the bundled skills; a confident local match runs with
            // no model in the loop at all. Everything else goes to the
            // selected model behind the tool set picked for the request.
            float[] qv = null;
            if (Router.Ready)
            {
                yield return Router.Embed(new List<string> { userText }, 5,
                    delegate(List<float[]> v, string e) { if (v != null && v.Count == 1) qv = v[0]; });
                // Chat mode never runs a local command. qv stays null when the embedding gave
                // nothing back.
                Router.Match m = KORACore.TalkMode ? null : Router.Command(qv, userText);
                if (m != null)
                {
                    string result = LlmTools.Execute(m.Tool, m.Args);
                    Debug.Log("[KORA] local "
                        + m.Tool + " " + Json.Serialize(m.Args)
                        + " (" + m.Score.ToString("0.00") + ") -> " + result);
                    Remember(m.Tool, Json.Serialize(m.Args), result);
                    // Busy is cleared before speaking. Guard clears it again when this coroutine
                    // ends, then starts the next queued entry.
                    Busy = false;
                    KORACore.Say(UserLine(result));
                    yield break;
                }
            }
            // ------------------------------------------------------------

            Router.Selection sel = Router.Select(qv);
            // no tools at all in chat mode
            List<object> tools = KORACore.TalkMode ? null : LlmTools.SpecsFor(sel.Tools);
            Debug.Log("[KORA] skill " + sel.Label
                + ", tools " + (tools != null ? tools.Count : 0));

            List<object> messages = BuildMessages(entry, qv, sel.Guide);
            string error = null;
            string model = PickModel();
            // Every model is resting, so the round loop is skipped and the request goes straight
            // to the failure path.
            if (model == null) error = "모든 모델이 한도 소진 상태";
            bool finalText = false;
            int ran = 0;
            // models that failed this request: each is asked once, however short its rest
            List<string> failed = new List<string>();

            for (int round = 0; round < MaxRounds && !finalText && error == null; round++)
            {
                string text = null;
                bool thinkRetried = false;
                while (true)
                {
                    string err = null;
                    yield return Post(Endpoint(),
                        RequestBody(messages, model, tools), TimeoutFor(model),
                        delegate (string t, string e) { text = t; err = e; });

                    // This runs once per model. After the model goes into noThink, the same 400
                    // falls through to the normal error handling.
                    if (err != null && Provider == "openai" && !noThink.Contains(model)
                        && err.StartsWith("HTTP 400") && Regex.IsMatch(
                            err, "[Tt]hinking|reasoning|invalid argument",
                            RegexOptions.IgnoreCase))
                    {
                        noThink.Add(model);
                        Debug.Log("[KORA] " + model
                            + " does not accept reasoning_effort; retrying without it");
                        continue;   // same round, same messages: the model did nothing yet
                    }
                    // thinkRetried limits this retry to once per round. After it, the request is
                    // sent without the think flag.
                    if (err != null && Provider == "ollama" && thinkParam && !thinkRetried
                        && err.ToLowerInvariant().Contains("think"))
                    {
                        thinkParam = false;           // very old Ollama rejects the flag
                        thinkRetried = true;          // don't mistake this for a dead model
                        continue;
                    }
                    string why;
                    if (err != null && Provider == "openai"
                        && CoolDown(model, err, out why))
                    {
                        // CoolDown has just put the failing model to rest, so PickModel returns
                        // the next model still available that has not failed this request, or
                        // null. PickModel also updates lastModel for the HUD.
                        failed.Add(model);
                        string alt = PickModel(failed);     // free-limit hit: don't repeat it
                        if (alt != null)
                        {
                            Debug.Log("[KORA] model switch " + model + " -> " + alt
                                + " (" + Short(err) + ")");
                            KORACore.Say("[두뇌] " + model + " " + why + " → " + alt + " 로 전환합니다.");
                            model = alt;
                            continue;
                        }
                    }
                    // A cooldown-worthy error with no model left, or any other error, ends the
                    // request with that error.
                    if (err != null) error = err;
                    break;
                }
                if (error != null) break;

                Reply reply;
                try { reply = ParseReply(text); }
                catch (Exception ex) { error = "응답 해석 실패: " + ex.Message; break; }

                if (reply.CallNames.Count == 0)
                {
                    finalText = true;
                    // A model that ran nothing on a request that looks like a
                    // command: let the deterministic parser handle it instead
                    // of echoing the model's text.
                    if (ran == 0 && !KORACore.TalkMode
                        && CommandParser.LooksLikeAction(userText))
                    {
                        Debug.Log("[KORA] LLM answered without tools; executing via parser: " + userText);
                        CommandParser.Respond(userText);
                    }
                    else
                    {
                        // Drops reasoning blocks some models put inline in the content. Singleline
                        // lets them span lines.
                        string say = Regex.Replace(reply.Content, "<(think|thought)>.*?</(think|thought)>", "", RegexOptions.Singleline).Trim();
                        if (!Confirm.Has && say.Contains("/y"))
                        {
                            // drop sentences asking for a confirm that does not exist
                            Debug.Log("[KORA] removed bogus /y request: " + say);
                            // Removes each sentence, up to its '.', '!', '?' or line break, that
                            // contains "/y".
                            say = Regex.Replace(say, @"[^.!?\n]*/y[^.!?\n]*[.!?]?", "").Trim();
                            if (say.Length == 0) say = "확인할 명령은 없습니다. 원하시는 걸 다시 말씀해 주세요.";
                        }

                        // a reply that only NAMES the launch tool still owes the
                        // user the action: request its confirmation for real
                        string mentioned = ran == 0 && !MissionRunner.Busy && !KORACore.TalkMode
                            ? MentionedConfirmTool(say) : null;

                        say = TrimReply(HumanizeToolNames(say));
                        KORACore.Say(say.Length > 0 ? say : "...");
                        if (mentioned == null) break;
                        string confirmRes = LlmTools.Execute(mentioned, new Dictionary<string, object>());
                        Debug.Log("[KORA] tool named in text, requesting confirm: "
                            + mentioned + " -> " + confirmRes);
                        Remember(mentioned, "{}", confirmRes);
                        KORACore.Say(UserLine(confirmRes));
                        break;
                    }
                    break;
                }

                ran += reply.CallNames.Count;
                messages.Add(reply.AssistantMessage);
                // when every call was an action the results are the answer;
                // query results go back to the model for another round
                bool stopped = true;
                List<string> results = new List<string>();
                for (int i = 0; i < reply.CallNames.Count; i++)
                {
                    string result = LlmTools.Execute(reply.CallNames[i], reply.CallArgs[i]);
                    Debug.Log("[KORA] tool " + reply.CallNames[i] + " "
                        + Json.Serialize(reply.CallArgs[i]) + " -> " + result);
                    Remember(reply.CallNames[i], Json.Serialize(reply.CallArgs[i]), result);
                    if (!LlmTools.IsAction(reply.CallNames[i])) stopped = false;
                    results.Add(result);
                    // OpenAI-compatible APIs tie a result to its call through tool_call_id. Ollama
                    // takes the tool name instead.
                    messages.Add(Provider == "openai"
                        ? Json.Obj("role", "tool", "tool_call_id", reply.CallIds[i],
                            "content", result)
                        : Json.Obj("role", "tool", "tool_name", reply.CallNames[i],
                            "content", result));
                }
                if (stopped)
                {
                    finalText = true;
                    for (int r = 0; r < results.Count; r++)
                        KORACore.Say(UserLine(results[r]));
                }
            }
            Busy = false;

            if (error != null)
            {
                Debug.LogWarning("[KORA] LLM failure: " + error);
                if (ran > 0)
                    KORACore.Say("두뇌 연결 실패 (" + Short(error) + "). 위 명령은 이미 실행됐습니다.");
                else
                    KORACore.Say("두뇌 연결 실패 (" + Short(error) + ")."
                        + (KORACore.TalkMode ? "" : " 명령 모드로 처리합니다."));
                // The parser runs only when no tool ran, so a command the model already executed
                // is never executed twice.
                if (ran == 0) CommandParser.Respond(userText);
            }
            else if (!finalText)
                KORACore.Say("생각 회로가 꼬였습니다. 다시 말씀해 주세요.");
        }

        // --- model listing for the settings UI -------------------------------

        /// Asks a provider which models it serves right now, so the settings
        /// window never ships a stale model id. Filtered to plain chat models.
        public static IEnumerator ListModels(string provider, string url, string key,
                                             Action<List<string>, string> done)
        {
            string root = url.Trim().TrimEnd('/');
            if (!root.Contains("://")) root = (provider == "openai" ? "https://" : "http://") + root;
            string endpoint = provider == "openai" ? root + "/models" : root + "/api/tags";
            UnityWebRequest req = UnityWebRequest.Get(endpoint);
            if (provider == "openai" && key.Length > 0)
                req.SetRequestHeader("Authorization", "Bearer " + key);
            req.timeout = 20;
            yield return req.SendWebRequest();

            List<string> ids = new List<string>();
            string err = null;
            if (req.isNetworkError || req.isHttpError)
                err = (req.responseCode > 0 ? "HTTP " + req.responseCode + " " : "") + req.error;
            else
                try
                {
                    object parsed = Json.Parse(req.downloadHandler.text);
                    List<object> list = Json.Path(parsed, provider == "openai" ? "data" : "models") as List<object>;
                    if (list != null)
                        foreach (object o in list)
                        {
                            string id = (Json.Path(o, provider == "openai" ? "id" : "name") as string) ?? "";
                            // Drops the "models/" prefix Gemini puts on its ids, so the id can be
                            // used as a model name directly.
                            if (id.StartsWith("models/")) id = id.Substring(7);   // gemini's prefix
                            if (id.Length > 0 && !NotChat.IsMatch(id)) ids.Add(id);
                        }
                    ids.Sort();
                }
                catch (Exception ex) { err = ex.Message; }
            req.Dispose();
            done(ids, err);
        }

        // --- preflight for the settings window --------------------------------

        /// Sends one tiny real request and reports the provider's own verdict,
        /// so a wrong setting shows up before the first real turn.
        public static IEnumerator CheckModel(string provider, string url, string key,
                                             string model, Action<string> done)
        {
            string root = url.Trim().TrimEnd('/');
            if (!root.Contains("://")) root = (provider == "openai" ? "https://" : "http://") + root;
            string endpoint = provider == "openai" ? root + "/chat/completions" : root + "/api/chat";
            List<object> messages = new List<object> { Json.Obj("role", "user", "content", "hi") };
            Dictionary<string, object> body = Json.Obj("model", model, "messages", messages);
            if (provider == "ollama")
            {
                body["stream"] = false;
                body["options"] = Json.Obj("num_predict", 5);
            }
            UnityWebRequest req = new UnityWebRequest(endpoint, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Json.Serialize(body)));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (provider == "openai" && key.Length > 0)
                req.SetRequestHeader("Authorization", "Bearer " + key);
            req.timeout = 60;

            // realtimeSinceStartup ignores time scale, so the measured latency is wall-clock time.
            float start = Time.realtimeSinceStartup;
            yield return req.SendWebRequest();
            long code = req.responseCode;
            string detail = req.downloadHandler != null ? req.downloadHandler.text : "";
            string verdict;
            if (!req.isNetworkError && !req.isHttpError)
                verdict = "정상 (" + (Time.realtimeSinceStartup - start).ToString("0.0") + "초)";
            else if (code == 404 || detail.Contains("model name format") || detail.Contains("not found"))
                verdict = "이름 오류";
            else if (code == 429) verdict = "한도 초과";
            else if (code == 503) verdict = "서버 혼잡 (나중에 다시)";
            else if (code == 401 || code == 403) verdict = "키 오류";
            else verdict = "오류 " + (code > 0 ? code.ToString() : req.error);
            req.Dispose();
            done(verdict);
        }

        static string PickModel(List<string> skip = null)
        {
            List<string> chain = Chain();
            for (int i = 0; i < chain.Count; i++)
            {
                DateTime until;
                if (skip != null && skip.Contains(chain[i])) continue;
                if (!cooldown.TryGetValue(chain[i], out until) || DateTime.UtcNow >= until)
                { lastModel = chain[i]; return chain[i]; }
            }
            return null;   // every candidate is resting
        }

        /// One POST; hands back the response text or the error with its body.
        static IEnumerator Post(string url, string body, int timeout, Action<string, string> done)
        {
            UnityWebRequest req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (Provider == "openai" && Key.Length > 0)
                req.SetRequestHeader("Authorization", "Bearer " + Key);
            req.timeout = timeout;

            yield return req.SendWebRequest();
            if (req.isNetworkError || req.isHttpError)
            {
                string detail = req.downloadHandler != null ? req.downloadHandler.text : "";
                // The error always starts with "HTTP <code>" when there is a status code, and
                // CoolDown and the retry checks in Run match on that prefix. The response body is
                // appended because quota and model-name details only appear there.
                done(null, (req.responseCode > 0 ? "HTTP " + req.responseCode + " " : "")
                    + req.error + (string.IsNullOrEmpty(detail) ? "" : ": " + detail));
            }
            else
                done(req.downloadHandler.text, null);
            // done has already read the text, so disposing afterwards is in order.
            req.Dispose();
        }
    }
}
