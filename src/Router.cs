/*
 * Builds and queries a local embedding index over three PluginData text files, using an
 * Ollama-style /api/embed HTTP endpoint. Init starts the Build coroutine, which parses intents,
 * knowledge and skills into text lists, embeds all of them in one batch, and slices the vectors
 * back into three parallel indexes; Ready turns true only after that succeeds. Command, Select and
 * Knowledge take an already-embedded query vector and score it by dot product against unit-length
 * vectors, so it must be normalized the way Embed does. All state is static, and a failed build
 * leaves Ready false with a 60-second retry delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace KORA {
    /// <summary>
    /// Local intent router (Ollama embeddings): classifies commands, fills tool arguments,
    /// picks which tool schemas and knowledge to send to the cloud model.
    /// Files live in PluginData: intents.txt (training examples), knowledge.txt (facts for
    /// questions), skills.txt (situation procedures).
    /// When the embeddings are unavailable the router stays inert and the LLM classifies.
    /// </summary>
    public static class Router {
        //data structures
        // 툴→의도 : "툴 인자=값 인자=$슬롯 ... : 예문1|예문2|..."
        public class Intent { public string Tool; public Dictionary<string, string> Args = new Dictionary<string, string>(); }
        // skill : "skill <이름> [tools=툴1,툴2] : <예문1|예문2...> :: <지침(주입)>" - 상황 절차+승인된 툴
        public class Skill { public string Name; public string Guide; public readonly List<string> Tools = new List<string>(); }
        /// <summary>
        /// Tools left null means the caller sends every tool; Label and Guide keep these defaults
        /// when no skill or chat route is chosen.
        /// </summary>
        public class Selection { public List<string> Tools; public string Label = "all"; public string Guide = ""; }
        /// <summary>
        /// Enabled is false when Model is empty or "off", which keeps Init from doing anything.
        /// </summary>
        public static string Model = "bge-m3", Url = "http://127.0.0.1:11434";

        //indexes
        static List<float[]> exVecs = new List<float[]>(); static List<Intent> exIntents = new List<Intent>();
        /// <summary>
        /// Parallel lists: kTexts[i] is the text sent for kVecs[i], and sOwners[i] is the skill
        /// owning sVecs[i]; several entries can share one Skill object.
        /// </summary>
        static List<float[]> kVecs = new List<float[]>(); static List<string> kTexts = new List<string>();
        static List<float[]> sVecs = new List<float[]>(); static List<Skill> sOwners = new List<Skill>();
        public static bool Enabled { get { return Model.Length > 0 && Model != "off"; } }
        //file paths and routing knobs
        static string Dir { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KORA/PluginData"); } }
        public static readonly string[] CoreTools = { "get_status", "get_resources", "abort" }; // always sent along with a skill's tools

        /// <summary>
        /// Knowledge example: with scores 0.62, 0.58 and 0.55, the top passes 0.45 and 0.58 is kept
        /// (at least 0.5 and 0.04 below the top), but 0.55 is 0.07 below, so listing stops.
        /// </summary>
        const double CommandScore = 0.75, KnowledgeMin = 0.45, KnowledgeExtra = 0.5, KnowledgeSpread = 0.06; const int KnowledgeMax = 3;
        /// <summary>
        /// Skill example: top skill 0.72 with chat 0.76 still routes to the skill (0.72 ≥ 0.76 −
        /// 0.05); with chat 0.80 neither route holds (0.80 &lt; 0.72 + 0.1), so all tools are sent.
        /// </summary>
        const double SkillMin = 0.7, SkillPair = 0.05, ChatMargin = 0.1; // both of skill and chat classify by max score, not sum, and need minimum + margin

        // ---- config ----
        public static void Load(ConfigNode node) {
            Model = (node.GetValue("embedModel") ?? "bge-m3").Trim();
            // Save stores Url escaped, so it is unescaped here; an empty value or one ending in
            // ':' falls back to the default endpoint.
            string u = Uri.UnescapeDataString((node.GetValue("embedUrl") ?? "").Trim());
            if (u.Length == 0 || u.EndsWith(":")) u = "http://127.0.0.1:11434";
            // A bare "host:port" gets an http scheme so the request URL is well-formed.
            if (!u.Contains("://")) u = "http://" + u;
            Url = u;
        }
        public static void Save(ConfigNode node) {
            // Escaping the URL here pairs with the unescape in Load, so the value round-trips.
            node.SetValue("embedModel", Model, true); node.SetValue("embedUrl", Uri.EscapeDataString(Url), true);
        }
        /// <summary>
        /// Clearing Ready and the retry delay lets Init start a rebuild at once; the old indexes
        /// stay in place until the new build succeeds.
        /// </summary>
        public static void Reset() { Ready = false; nextTry = 0; Init(); }

        // ---- build index ----
        public static bool Ready; static bool loading; static float nextTry;
        public static void Init() {
            // Only one build runs at a time, and after a failure nothing is retried until nextTry
            // passes.
            if (!Enabled || Ready || loading || Time.realtimeSinceStartup < nextTry) return;
            loading = true;
            // Requires KORABootstrap.Instance to host the coroutine.
            KORABootstrap.Instance.StartCoroutine(Build());
        }
        static IEnumerator Build() {
            // Snapshot of the model name, compared after the embedding call to detect a settings
            // change made while it ran.
            string model = Model;
            var ex = new List<string>(); var kn = new List<string>(); var sk = new List<string>();
            var intents = new List<Intent>(); var knSend = new List<string>();
            var skills = new List<Skill>();
            // One try covers all three readers, so an exception in an earlier file skips the later
            // ones, while whatever was collected still gets embedded.
            try { ReadIntents(Path.Combine(Dir, "intents.txt"), ex, intents); ReadKnowledge(Path.Combine(Dir, "knowledge.txt"), kn, knSend); ReadSkills(Path.Combine(Dir, "skills.txt"), sk, skills); }
            catch (Exception e) { Debug.LogWarning("[KORA] router files: " + e.Message); }
            // The order examples, knowledge, skills must match the GetRange slicing below.
            var all = new List<string>(ex); all.AddRange(kn); all.AddRange(sk);
            List<float[]> vecs = null; string err = null;
            // One batched request with a 120 s timeout; with no texts at all, vecs stays null and
            // the build counts as failed.
            if (all.Count > 0) yield return Embed(all, 120, (v, e) => { vecs = v; err = e; });
            loading = false;
            // Model changed mid-build: these vectors are discarded and Init is called again;
            // loading was cleared just above so Init is not blocked by it.
            if (model != Model) { Init(); yield break; } // 그동안 설정이 바뀌었거든
            // A count mismatch is treated as failure because the slicing assumes exactly one
            // vector per text.
            if (vecs == null || vecs.Count != all.Count) {
                nextTry = Time.realtimeSinceStartup + 60f;
                Debug.LogWarning("[KORA] local embeddings unavailable (" + (err ?? "no data") + "). LLM only.");
                yield break;
            }
            // New indexes are swapped in only here, and Ready is set last.
            exVecs = vecs.GetRange(0, ex.Count); exIntents = intents;
            kVecs = vecs.GetRange(ex.Count, kn.Count); kTexts = knSend;
            sVecs = vecs.GetRange(ex.Count + kn.Count, sk.Count); sOwners = skills;
            Ready = true;
            Debug.Log("[KORA] local router ready: " + ex.Count + " examples, " + knSend.Count + " knowledge chunks, " + sk.Count + " skill examples (" + model + ")");
        }

        // ---- embeddings ----
        public static IEnumerator Embed(List<string> texts, int timeout, Action<List<float[]>, string> done) {
            var input = new List<object>();
            for (int i = 0; i < texts.Count; i++) input.Add(texts[i]);
            // keep_alive keeps the model loaded for 30 minutes; num_gpu 0 asks the server to
            // offload no layers to the GPU.
            string body = Json.Serialize(Json.Obj("model", Model, "input", input, "keep_alive", "30m", "options", Json.Obj("num_gpu", 0)));
            // The trailing slash is trimmed so the path never gets a double slash.
            var req = new UnityWebRequest(Url.TrimEnd('/') + "/api/embed", "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = timeout;
            yield return req.SendWebRequest();
            // On a network or HTTP error the callback gets null vectors plus the error and any
            // response body.
            if (req.isNetworkError || req.isHttpError) {
                string fail = req.error + " " + (req.downloadHandler != null ? req.downloadHandler.text : "");
                req.Dispose(); done(null, fail); yield break;
            }
            string text = req.downloadHandler.text; req.Dispose();
            List<float[]> vecs = null; string err = null;
            try {
                // Expects an "embeddings" array holding one vector per input, in input order.
                var list = Json.Path(Json.Parse(text), "embeddings") as List<object>;
                if (list == null) throw new FormatException("embeddings 없음");
                vecs = new List<float[]>();
                // A malformed element throws here; err is set and vecs may be partly filled, which
                // Build rejects through its count check.
                for (int i = 0; i < list.Count; i++) vecs.Add(Normalize((List<object>)list[i]));
            } catch (Exception e) { err = e.Message; }
            done(vecs, err);
        }

        /// <summary>
        /// Line format "tool key=value ... : example|example"; e.g. "x a=$pct : one|two" gives Tool
        /// x, Args {a: $pct}, and two example texts pointing to the same Intent.
        /// </summary>
        static void ReadIntents(string path, List<string> texts, List<Intent> intents) {
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                // The separator needs spaces around the colon; lines without it are skipped.
                string line = raw.Trim(); int c = line.IndexOf(" : ");
                if (line.Length == 0 || line.StartsWith("#") || c < 0) continue;
                string[] head = line.Substring(0, c).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (head.Length == 0) continue;
                // Tool "chat" becomes null: such examples feed ChatScore, and Command refuses to
                // return them.
                var it = new Intent(); it.Tool = head[0] == "chat" ? null : head[0];
                // Tokens with '=' at position 0 or missing are ignored; a repeated key overwrites
                // the earlier value.
                for (int i = 1; i < head.Length; i++) { int e = head[i].IndexOf('='); if (e > 0) it.Args[head[i].Substring(0, e)] = head[i].Substring(e + 1); }
                foreach (string t in line.Substring(c + 3).Split('|')) { string s = t.Trim(); if (s.Length != 0) { texts.Add(s); intents.Add(it); } }
            }
        }
        static void ReadKnowledge(string path, List<string> embedTexts, List<string> sendTexts) {
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                // the whole line is embedded; with '::' only the text after it is sent
                int c = line.IndexOf("::");
                // E.g. "Mun landing :: 580 m/s" is embedded with the separator turned into a
                // space, but only "580 m/s" is sent.
                embedTexts.Add(c >= 0 ? line.Replace("::", " ") : line); sendTexts.Add(c >= 0 ? line.Substring(c + 2).Trim() : line);
            }
        }
        static void ReadSkills(string path, List<string> texts, List<Skill> owners) {
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                string line = raw.Trim(); int c = line.IndexOf(" : ");
                // Only lines starting with "skill " and containing " : " count.
                if (!line.StartsWith("skill ") || c < 0) continue;
                string[] head = line.Substring(0, c).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (head.Length < 2) continue;
                var sk = new Skill(); sk.Name = head[1];
                // Every tools= token adds to the list; duplicates are not removed here but are
                // skipped when Select merges tools.
                for (int i = 2; i < head.Length; i++) if (head[i].StartsWith("tools=")) foreach (string t in head[i].Substring(6).Split(','))
                                if (t.Trim().Length > 0) sk.Tools.Add(t.Trim());
                // Text after " :: " is the guide; without it the guide is empty and the whole
                // remainder is examples.
                string rest = line.Substring(c + 3); int gsep = rest.IndexOf(" :: "); sk.Guide = gsep >= 0 ? rest.Substring(gsep + 4).Trim() : "";
                foreach (string t in (gsep >= 0 ? rest.Substring(0, gsep) : rest).Split('|')) { string s = t.Trim(); if (s.Length != 0) { texts.Add(s); owners.Add(sk); } }
            }
        }

        // ---- scoring ---------------------------------------------------------
        static float[] Normalize(List<object> raw) {
            var v = new float[raw.Count]; double n = 0;
            for (int i = 0; i < v.Length; i++) { v[i] = Convert.ToSingle(raw[i], CultureInfo.InvariantCulture); n += v[i] * v[i]; }
            // A zero vector stays all zeros, so it scores 0 against everything.
            float inv = n > 0 ? (float)(1 / Math.Sqrt(n)) : 0;
            for (int i = 0; i < v.Length; i++) v[i] *= inv;
            return v;
        }
        static double Dot(float[] a, float[] b) {
            // With different lengths only the shared prefix is compared.
            double s = 0; int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) s += a[i] * b[i];
            return s; // vectors are unit length
        }

        public class Match { public string Tool; public Dictionary<string, object> Args; public double Score; }

        // classify a command. Returns null when the router is unsure or the text looks like a question
        public static Match Command(float[] q, string text) {
            // Questions are left to the model even when a command example would match.
            if (!Ready || q == null || CommandParser.LooksLikeQuestion(text)) return null;
            int best = -1; double bestScore = -1;
            // Ties keep the earlier example.
            for (int i = 0; i < exVecs.Count; i++) { double d = Dot(q, exVecs[i]); if (d > bestScore) { bestScore = d; best = i; } }
            if (best < 0 || bestScore < CommandScore || exIntents[best].Tool == null) return null;
            // Any placeholder that cannot be filled drops the whole match.
            Dictionary<string, object> args = FillArgs(exIntents[best], text); if (args == null) return null;
            return new Match { Tool = exIntents[best].Tool, Args = args, Score = bestScore };
        }

        // A matched skill adds its own tools= on top of CoreTools; when no skill matches, the full tool set is sent.
        public static Selection Select(float[] q) {
            var r = new Selection();
            // With no index or no skills, the default Selection (all tools) is returned.
            if (!Ready || q == null || sVecs.Count == 0) return r;
            var owners = new Dictionary<Skill, double>();
            // A skill's score is the maximum over its examples, so adding examples cannot push it
            // up by summing.
            for (int i = 0; i < sVecs.Count; i++) { double d = Dot(q, sVecs[i]), b; if (!owners.TryGetValue(sOwners[i], out b) || d > b) owners[sOwners[i]] = d; }
            var list = new List<KeyValuePair<Skill, double>>(owners); list.Sort((x, y) => y.Value.CompareTo(x.Value));
            double m = list.Count > 0 ? list[0].Value : 0, chat = ChatScore(q);
            // Skill route wins unless chat beats it by more than SkillPair.
            if (m >= SkillMin && m >= chat - SkillPair) { // top skills by skill example, then add the command vocabulary
                r.Tools = new List<string>(CoreTools); // core first so a truncated list still has them
                var labels = new List<string>(); var guide = new StringBuilder();
                for (int i = 0, n = 0; i < list.Count && n < 2; i++) {    // two skills at most
                    // A second skill is taken only if it also passes SkillMin and is within 0.05
                    // of the top.
                    if (i > 0 && (list[i].Value < SkillMin || m - list[i].Value > SkillPair)) break; // rule out weaker and too far
                    var sk = list[i].Key; labels.Add(sk.Name); n++;
                    foreach (string t in sk.Tools) if (!r.Tools.Contains(t)) r.Tools.Add(t);
                    if (sk.Guide.Length > 0) guide.Append("Skill ").Append(sk.Name).Append(": ").Append(sk.Guide).Append('\n');
                }
                // Label looks like "a+b 0.74", using the top score.
                r.Label = string.Join("+", labels.ToArray()) + " " + m.ToString("0.00"); r.Guide = guide.ToString();
            } else if (chat >= m + ChatMargin) { // small talk: no cockpit schemas (their prompt is not needed)
                r.Tools =new List<string>(CoreTools); r.Label = "chat " + chat.ToString("0.00");
            }
            // else mixed/unsure: Tools stays null, so all tools are sent
            return r;
        }
        static double ChatScore(float[] q) {
            // Best chat-example score, floored at 0 when there are no chat examples or all scores
            // are negative.
            double s = 0; for (int i = 0; i < exVecs.Count; i++) if (exIntents[i].Tool == null) { double d = Dot(q, exVecs[i]); if (d > s) s = d; }
            return s;
        }

        static FoundNumber Number(string low) {
            // First unsigned number in the text, with '.' as decimal point; a minus sign is not
            // captured.
            var m = Regex.Match(low, @"(\d+(?:\.\d+)?)");
            return m.Success ? new FoundNumber { Value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) } : null;
        }
        class FoundNumber { public double Value; }

        // match every placeholder in the command: nothing determinable -> send to the model
        static Dictionary<string, object> FillArgs(Intent it, string text) {
            string low = text.ToLowerInvariant();
            var args = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> kv in it.Args) {
                string spec = kv.Value;
                // Key "need" is a regex that must match the lowercased text; it is a filter only
                // and never becomes an argument.
                if (kv.Key == "need") { if (Regex.IsMatch(low, spec)) continue; else return null; }
                if (spec == "$pct") {
                    FoundNumber n = Number(low);
                    if (n != null) { args[kv.Key] = n.Value; continue; }
                    // A number takes precedence over keywords, e.g. "cut to 20" yields 20;
                    // otherwise a full/max keyword gives 100 and a cut/kill keyword gives 0.
                    if (Regex.IsMatch(low, "풀|최대|max|full")) { args[kv.Key] = 100.0; continue; }
                    if (Regex.IsMatch(low, "꺼|끄|정지|중지|cut|kill")) { args[kv.Key] = 0.0; continue; }
                    return null;
                }
                if (spec.StartsWith("$km")) {
                    FoundNumber n = Number(low);
                    if (n != null) { args[kv.Key] = n.Value; continue; }
                    // "$km?N" supplies N when no number is found, e.g. "$km?80" gives 80; plain
                    // "$km" requires a number.
                    if (spec.StartsWith("$km?")) { args[kv.Key] = double.Parse(spec.Substring(4), CultureInfo.InvariantCulture); continue; }
                    return null;
                }
                if (spec == "$body") {
                    // The body lookup uses the original text, and an exception counts as not
                    // found.
                    CelestialBody b = null; try { b = Navigation.FindBody(text); } catch (Exception) { }
                    if (b == null) return null;
                    args[kv.Key] = b.bodyName; continue;
                }
                if (spec == "$apsis") {
                    // Apoapsis words are checked before periapsis words; \b keeps "ap" and "pe"
                    // from matching inside other words.
                    if (Regex.IsMatch(low, "원지점|apoapsis|\\bap\\b")) { args[kv.Key] = "apoapsis"; continue; }
                    if (Regex.IsMatch(low, "근지점|periapsis|\\bpe\\b")) { args[kv.Key] = "periapsis"; continue; }
                    return null;
                }
                // Any other spec is a literal value, with "true" and "false" turned into booleans.
                args[kv.Key] = spec == "true" || spec == "false" ? (object)(spec == "true") : (object)spec;
            }
            return args;
        }

        // question context: the closest facts from knowledge.txt, when one is close enough
        public static string Knowledge(float[] q) {
            // An empty string means no facts are added to the prompt.
            if (!Ready || q == null || kVecs.Count == 0) return "";
            var scores = new List<KeyValuePair<double, int>>();
            for (int i = 0; i < kVecs.Count; i++) scores.Add(new KeyValuePair<double, int>(Dot(q, kVecs[i]), i));
            scores.Sort((x, y) => y.Key.CompareTo(x.Key));
            var sb = new StringBuilder();
            // The header and the trailing line appear only when the top fact passes KnowledgeMin.
            if (scores[0].Key >= KnowledgeMin) { // facts only when the question is clearly about facts
                sb.Append("Relevant KSP facts (stock, approx m/s):\n");
                for (int i = 0; i < scores.Count && i < KnowledgeMax; i++) {
                    // Facts after the first must pass KnowledgeExtra and stay within
                    // KnowledgeSpread of the top.
                    if (i > 0 && (scores[i].Key < KnowledgeExtra || scores[0].Key - scores[i].Key > KnowledgeSpread)) break;
                    sb.Append("- ").Append(kTexts[scores[i].Value]).Append('\n');
                }
                sb.Append("Compare with the ship's remaining dv in [STATUS].\n");
            }
            return sb.ToString();
        }

    }
}
