using System;
using System.Linq;
using KORA.Example;
using OllamaStandIn;
using UnityEngine;
using Xunit;

namespace KORA.Tests
{
    // The language-model stand-in on a free port for the brain's tests.
    public sealed class Server : IDisposable
    {
        public readonly OllamaServer Ollama = new OllamaServer(0, new[] { "qwen3:8b", "bge-m3", "gemini-3.1-flash-lite" }, "k");

        /// <summary>
        /// xUnit builds this fixture once for the class and disposes it after the last test, so
        /// every test here talks to the same running server.
        /// </summary>
        public Server() { Ollama.Start(); }

        // Settings hold addresses escaped, as Brain.Save writes them ("//" starts a comment).
        public string Url(string path = "") { return Uri.EscapeDataString(Ollama.BaseUrl + path); }

        public void Dispose() { Ollama.Dispose(); }
    }

    // Jobs 9, 10 and 11: the brain, the local router and the settings window.
    public class BrainTests : IClassFixture<Server>
    {
        readonly Server server;

        public BrainTests(Server server) { this.server = server; }

        [Fact]
        public void OllamaToolCallsRunThroughLlmTools()
        {
            GameHost game = Harness.Awake("llmUrl_ollama = " + server.Url());
            Assert.Equal("두뇌 연결: ollama / qwen3:8b.", game.Ask("/llm ollama qwen3:8b"));
            string status = game.Ask("get_status");
            Assert.StartsWith("Kerbin, 발사 대기. 고도 70m", status);
            Assert.EndsWith("비행 컴퓨터: KORA 자체.", status);
            Assert.Equal("스로틀 30%로 맞췄습니다.", game.Ask("set_throttle {\"percent\": 30}"));
            // The third argument is a precision of three decimal places, since mainThrottle is a
            // float.
            Assert.Equal(0.3f, game.Vessel.ctrlState.mainThrottle, 3);
            // Launching is not done at once: the brain asks first and leaves a pending
            // confirmation for /y or /n.
            Assert.Equal("80km 궤도 발사를 실행할까요? /y 확인, /n 취소.", game.Ask("launch_to_orbit {\"altitude_km\": 80}"));
            Assert.True(Confirm.Has);
        }

        [Fact]
        public void TextRepliesToCommandsFallBackToTheParserAndInputQueues()
        {
            GameHost game = Harness.Awake("llm = ollama;llmUrl = " + server.Url());
            Assert.Equal("안녕하세요", game.Ask("안녕하세요"));
            // The model answers this command with text rather than a tool call, so the parser
            // handles it and the throttle still changes.
            Assert.Equal("스로틀 40%로 맞췄습니다.", game.Ask("스로틀 40"));
            Assert.Equal(0.4f, game.Vessel.ctrlState.mainThrottle, 3);

            // One request runs, three wait, the fifth is turned away; the waiting ones run in order.
            foreach (string s in new[] { "하나", "둘", "셋", "넷", "다섯" }) CommandParser.Handle(s);
            // Handle is called five times without waiting, so the fifth finds the queue full, and
            // its notice is the newest log entry.
            Assert.Equal("말씀이 밀려 있습니다. 앞의 것부터 처리할게요.", KORACore.Log.Last().Text);
            game.WaitForBrain();
            // The log also holds this test's earlier replies, so only the last four are compared,
            // by their last lines.
            var replies = KORACore.Log.Where(e => e.Who == "KORA").Select(e => e.Text).ToList();
            // Queued turns see their neighbours: the stand-in repeats them, newest last.
            Assert.Equal(new[] { "하나", "둘", "셋", "넷" }, replies.Skip(replies.Count - 4).Select(r => r.Split('\n').Last()));

            // Talk mode sends no tools, so a named tool is only talked about.
            game.Ask("/talk on");
            // In talk mode the line comes back as text, and the throttle keeps the 0.4 set before.
            Assert.Equal("스로틀 조절 {\"percent\": 90}", game.Ask("set_throttle {\"percent\": 90}"));
            Assert.Equal(0.4f, game.Vessel.ctrlState.mainThrottle, 3);
            Assert.Equal("궤도 발사 얘기 좀 해줘", game.Ask("launch_to_orbit 얘기 좀 해줘"));
            Assert.False(Confirm.Has);
        }

        [Fact]
        public void UnreachableServerLeavesTheCommandToTheParser()
        {
            // Opening a listener on port 0 and stopping it at once gives a loopback port that
            // nothing listens on.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            GameHost game = Harness.Awake("llm = ollama;llmUrl = " + Uri.EscapeDataString("http://127.0.0.1:" + port));
            string said = game.Ask("스로틀 20");
            Assert.StartsWith("두뇌 연결 실패 (", said);
            // The failure notice and the parser's result come back in one reply, joined by a
            // newline.
            Assert.EndsWith("명령 모드로 처리합니다.\n스로틀 20%로 맞췄습니다.", said);
            Assert.Equal(0.2f, game.Vessel.ctrlState.mainThrottle, 3);
        }

        [Fact]
        public void OpenAiPathFallsBackToTheNextModelAndKeepsItResting()
        {
            GameHost game = Harness.Awake("llm = openai;llmKey = k;llmModel = gemini-9-pro;llmFallback = gemini-3.1-flash-lite;llmUrl = "
                                          + server.Url("/v1"));
            Assert.Equal("[두뇌] gemini-9-pro 모델 이름 오류 (settings.cfg 확인) → gemini-3.1-flash-lite 로 전환합니다.\n안녕", game.Ask("안녕"));
            Assert.Equal("gemini-3.1-flash-lite", Brain.Label);
            // The resting model is skipped without a second notice.
            Assert.Equal("스로틀 30%로 맞췄습니다.", game.Ask("set_throttle {\"percent\": 30}"));
            Assert.Equal(0.3f, game.Vessel.ctrlState.mainThrottle, 3);

            // Each model is asked once a request, though the first is back from its rest when the
            // slow second one fails: the request ends.
            var asked = new System.Collections.Generic.List<string>();
            // This uses the same free-port trick, and the address ends with a slash, as
            // HttpListener prefixes must.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var http = new System.Net.HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // Every request gets a 503. The slow model's answer is held 31 s, past the 30-second
            // rest the expected notice gives quick, so quick is free again before the request
            // ends.
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await http.GetContextAsync();
                    string model = System.Text.Json.JsonDocument.Parse(ctx.Request.InputStream).RootElement.GetProperty("model").GetString();
                    // The serving loop runs on a thread-pool thread, so additions to the shared
                    // list are locked.
                    lock (asked) asked.Add(model);
                    if (model == "slow") await System.Threading.Tasks.Task.Delay(31000);
                    ctx.Response.StatusCode = 503;
                    ctx.Response.Close();
                }
            });
            game = Harness.Awake("llm = openai;llmKey = k;llmModel = quick;llmFallback = slow;llmUrl = " + Uri.EscapeDataString(url));
            Assert.StartsWith("[두뇌] quick 서버 혼잡 (30초 뒤 복귀) → slow 로 전환합니다.\n두뇌 연결 실패 (", game.Ask("안녕"));
            // quick appears only once, so coming back from its rest during the request did not
            // bring a second try.
            Assert.Equal(new[] { "quick", "slow" }, asked);
            http.Close();
        }

        [Fact]
        public void RouterRunsConfidentCommandsLocallyAndPicksSkillsAndFacts()
        {
            GameHost game = Harness.Awake("llm = ollama;llmModel = no-such-model;llmUrl = " + server.Url()
                                          + ";embedModel = bge-m3;embedUrl = " + server.Url());
            game.Ask("/llm ollama no-such-model");
            Assert.True(Router.Ready);
            // The chat model doesn't exist: only the local match can set the throttle without a failure.
            Assert.Equal("스로틀 60%로 맞췄습니다.", game.Ask("스로틀 60"));
            Assert.Equal(0.6f, game.Vessel.ctrlState.mainThrottle, 3);
            // A question form of the same command is not matched locally, so Command gives null
            // for it.
            Assert.Null(Router.Command(Query("스로틀 60 돼?"), "스로틀 60 돼?"));

            Router.Selection transfer = Router.Select(Query("뮨에 가고 싶어"));
            // A wish to go to the Mun selects the transfer skill: its tool list and a guide that
            // begins with that skill.
            Assert.Equal(new[] { "get_status", "get_resources", "abort", "plan_transfer", "execute_maneuver", "warp_to", "circularize" }, transfer.Tools);
            Assert.StartsWith("Skill transfer: From a stable orbit", transfer.Guide);
            // A greeting matches no skill, so only the core tools are offered.
            Assert.Equal(Router.CoreTools, Router.Select(Query("안녕하세요")).Tools);
            Assert.Contains("LKO->Mun: transfer 860", Router.Knowledge(Query("뮨에 가려면 델타V가 얼마나 필요해?")));
        }

        static float[] Query(string text)
        {
            float[] v = OllamaServer.Embedding(text);
            float n = (float)Math.Sqrt(v.Sum(x => x * x));
            return v.Select(x => x / n).ToArray();
        }

        [Fact]
        public void SettingsWindowListsChecksSavesAndReverts()
        {
            GameHost game = Harness.Awake("mechjeb = True");
            // Bracketed inputs press the button with that label and name=value inputs fill the
            // named field, as the later check on the KORASetModel field bears out.
            game.Input("[설정]");
            game.Input("[Ollama (로컬)]");
            game.Input("KORASetUrl=" + server.Ollama.BaseUrl);
            game.Input("[모델 목록 불러오기]");
            game.Input("[모델 확인 (실제 호출)]");
            // Listing and checking both call the server; WaitForBrain lets them finish, and Frame
            // redraws so GUI.Drawn holds their results.
            game.WaitForBrain();
            game.Frame();
            Assert.Contains("label: 대화에 쓸 수 있는 모델 3개", GUI.Drawn);
            Assert.Contains(GUI.Drawn, l => l.StartsWith("label: 기본  qwen3:8b: 정상 ("));
            // MechJeb was switched on by the Awake settings, so this press turns it off, which the
            // saved mechjeb = False confirms.
            game.Input("[ MechJeb가 있으면 MechJeb로 비행]");
            game.Input("KORASetEmbed=off");
            // Sliders 1 and 2 are saved as humor and honesty.
            game.Input("slider1=70");
            game.Input("slider2=85");
            game.Input("[저장하고 적용]");
            Assert.Equal("설정을 저장했습니다. 두뇌: qwen3:8b.", KORACore.Log.Last(e => e.Text.StartsWith("설정을")).Text);
            Assert.Equal("ollama", Brain.Provider);
            Assert.Equal(server.Ollama.BaseUrl, Brain.Url);
            Assert.False(MechJebBridge.Enabled);
            Assert.Equal("off", Router.Model);
            string saved = System.IO.File.ReadAllText(KSPUtil.ApplicationRootPath + "GameData/KORA/PluginData/settings.cfg");
            Assert.Contains("llm = ollama", saved);
            Assert.Contains("mechjeb = False", saved);
            Assert.Contains("humor = 70", saved);
            Assert.Contains("honesty = 85", saved);

            game.Input("KORASetModel=qwen9");
            // Revert drops the unsaved qwen9 and shows the saved model again.
            game.Input("[되돌리기]");
            game.Frame();
            Assert.Contains("field KORASetModel: qwen3:8b", GUI.Drawn);

            game.Input("[API (OpenAI 호환)]");
            game.Input("KORASetUrl=" + server.Ollama.BaseUrl + "/v1");
            game.Input("KORASetModel=gemini-9-pro");
            game.Input("KORASetFallback=gemini-3.1-flash-lite");
            // With a wrong key the primary model gets a key error; with the right key, its unknown
            // name shows instead and the fallback checks fine.
            game.Input("KORASetKey=wrong");
            game.Input("[모델 확인 (실제 호출)]");
            game.WaitForBrain();
            game.Frame();
            Assert.Contains("label: 기본  gemini-9-pro: 키 오류", GUI.Drawn);
            game.Input("KORASetKey=k");
            game.Input("[모델 확인 (실제 호출)]");
            game.WaitForBrain();
            game.Frame();
            Assert.Contains("label: 기본  gemini-9-pro: 이름 오류", GUI.Drawn);
            Assert.Contains(GUI.Drawn, l => l.StartsWith("label: 예비1 gemini-3.1-flash-lite: 정상 ("));
            // A check still waiting when the provider is switched is dropped, and the buttons work again.
            var held = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            held.Start();
            game.Input("KORASetUrl=http://127.0.0.1:" + ((System.Net.IPEndPoint)held.LocalEndpoint).Port + "/v1");
            GUI.Click("모델 확인 (실제 호출)");
            game.Frame();
            GUI.Click("Ollama (로컬)");
            game.Frame();
            // AcceptTcpClient waits for the check's connection, so closing it fails that request
            // only after the provider switch.
            held.AcceptTcpClient().Close();
            held.Stop();
            game.WaitForBrain();
            game.Frame();
            // The check button is drawn again, so the dropped check no longer keeps the window
            // busy.
            Assert.Contains("button: 모델 확인 (실제 호출)", GUI.Drawn);
            game.Input("[닫기]");
            Assert.False(SettingsWindow.Visible);
        }
    }
}
