/*
 * Turns typed Korean or English text into vessel actions, settings changes or canned replies by
 * testing regular expressions in a fixed priority order. Handle logs the line and sends it either
 * to Brain or to Respond; Respond falls into Process unless talk mode blocks commands. Process
 * resolves a pending confirmation first, then slash commands, persona settings, the vessel check,
 * abort, missions, throttle, staging, pointing, devices and reports. Commands that fly the vessel
 * are refused with a busy message while MissionRunner.Busy is set. Staging is deferred through
 * Confirm and only runs after a later yes.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace KORA
{
    // 한국어 자연어 명령해석기. LLM은 맥락 조언만 하고 실제 조작은 오직 이 해석기의 일.
    // 경계: 추측해서 판단하지 않는다. 애매하면 무엇이 바뀌는지 말하고 /yes 를 기다린다.
    public static class CommandParser
    {
        /// <summary>
        /// Shared by every pattern test here, so English keywords match in any letter case.
        /// </summary>
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public const string Help =
            "이렇게 말씀하시면 됩니다: 상태 어때 / 연료 / 스로틀 50 / 풀스로틀 / 엔진 꺼 / SAS 켜 / " +
            "프로그레이드로 돌려 / 기어 내려 / 조명 켜 / 낙하산 펴 / 태양전지판 펴 / 스테이지 / 액션 그룹 3 / 유머 30 / 정직도 100. " +
            "자동 비행: 80km 궤도로 발사 / 원궤도화 / 원지점 250km / 근지점 100km / 기동 노드 실행 / 착륙해 / 중단. " +
            "단축: /y 확인, /n 취소, /abort 중단, /status, /clear, /help, /talk (잡담 모드: 말을 명령으로 실행하지 않음), /llm (LLM 두뇌 상태/설정)";

        /// <summary>
        /// Paired by position with Qwerty below, and both strings hold 26 characters; for example
        /// 'ㅛ' sits at index 5, so it becomes 'y'.
        /// </summary>
        const string Jamo = "ㅂㅈㄷㄱㅅㅛㅕㅑㅐㅔㅁㄴㅇㄹㅎㅗㅓㅏㅣㅋㅌㅊㅍㅠㅜㅡ";
        const string Qwerty = "qwertyuiopasdfghjklzxcvbnm";

        static bool M(string s, string pattern) => Regex.IsMatch(s, pattern, I);

        /// <summary>
        /// Returns the first capture group as an int, or fallback when the pattern misses or the
        /// digits don't fit in an int.
        /// </summary>
        static int Num(string s, string pattern, int fallback)
        {
            var m = Regex.Match(s, pattern, I);
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : fallback;
        }

        /// <summary>
        /// Compared against the whole trimmed input, so "응" counts as a yes but "응 해줘" does not.
        /// </summary>
        static readonly string[] Yes = { "y", "yes", "응", "어", "확인", "ㅇㅇ", "네", "예", "실행", "ㄱㄱ", "고" };
        static readonly string[] No = { "n", "no", "아니", "취소", "ㄴㄴ", "아니요", "놉" };

        static bool In(string s, string[] set) => Array.IndexOf(set, s) >= 0;

        // 참 = 켜기, 거짓 = 끄기, 없음 = 불명
        static bool? OnOff(string s)
        {
            // The off words are tested first, so a line containing both an off and an on word
            // counts as off; "올려" means off and "내려" means on, as in raising or lowering gear.
            if (M(s, "끄|꺼|중지|정지|해제|접|넣|삭제|올려|off")) return false;
            if (M(s, "켜|펴|돌려|작동|가동|전개|시작|내놔|내려|on")) return true;
            return null;
        }

        // 입력 진입점. LLM 두뇌: 명령 또는 잡담.
        public static void Handle(string raw)
        {
            // Whitespace-only input is dropped before anything is logged.
            string s = raw.Trim();
            if (s.Length == 0) return;
            var asked = KORACore.AddUser(s);
            // Slash commands, replies to a pending confirmation and abort words never go to Brain,
            // so they act even while it is enabled.
            if (Brain.Enabled && !IsDirect(s))
                Brain.Ask(asked);
            else
                Respond(s);
        }

        // 잡담 모드: 진짜 대화로 답한다 (명령·조종·확인 모두 건너뜀, /abort 는 예외).
        public static void Respond(string s)
        {
            // Talk mode still lets direct input through, which keeps /abort and /talk working.
            if (KORACore.TalkMode && !IsDirect(s))
            {
                // SmallTalk gets a null vessel here, so a greeting gets an answer without
                // telemetry.
                KORACore.Say(SmallTalk(s.ToLowerInvariant(), null)
                    ?? "잡담 모드라 명령은 실행하지 않습니다. 조종하시려면 /talk 로 꺼 주세요.");
                return;
            }
            string reply = Process(s);
            if (!string.IsNullOrEmpty(reply)) KORACore.Say(reply);
        }

        // 물음은 조종·스테이지 명령이 아니다.
        public static bool LooksLikeQuestion(string s) =>
            M(s.ToLowerInvariant(), @"[?？]|(니|과|냐|까|나|어때|어떤|있어|돼|됨)\s*[?？]*$");

        /// <summary>
        /// Gives a yes/no guess at whether text is a control command; questions are excluded first,
        /// so "스테이지 돼?" returns false.
        /// </summary>
        public static bool LooksLikeAction(string s)
        {
            string low = s.ToLowerInvariant();
            if (LooksLikeQuestion(s)) return false;
            if (M(low, "(스로틀|추력|출력)\\D*\\d|풀\\s*스로틀|엔진\\s*(꺼|끄)|스테이지|stage")) return true;
            // Device words count only when OnOff also finds an on or off verb.
            if (M(low, "sas|rcs|낙하산|parachute|태양|solar|기어|착륙\\s*다리|gear|조명|라이트|light|브레이크|brake") && OnOff(low).HasValue) return true;
            if (M(low, "순행|프로그레이드|역행|retrograde|노멀|normal|방사|radial|타겟|target|기동\\s*방향|maneuver") && M(low, "돌려|향해|맞춰|고정|point")) return true;
            if (M(low, "궤도|발사|launch|원궤도|circ|원지점|근지점|apoapsis|periapsis|노드|착륙|내려앉")) return true;
            if (M(low, "액션\\s*그룹|group|그룹|중단|멈춰|비상|abort")) return true;
            return false;
        }

        static bool IsDirect(string s)
        {
            // Same normalisation as Process, so "/y!" and "/y" behave alike.
            string low = s.ToLowerInvariant().Trim(' ', '.', '!', '?');
            if (low.StartsWith("/")) return true;
            // Yes and no words are direct only while a confirmation is pending; at other times "네"
            // is ordinary chat.
            if (Confirm.Has && (In(low, Yes) || In(low, No) || low == "ㅛ" || low == "ㅜ")) return true;
            return M(low, "중단|abort");
        }

        static string JamoToQwerty(string s)
        {
            // Characters not in Jamo are kept, so "/ㅛ" becomes "/y".
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                int k = Jamo.IndexOf(c[i]);
                if (k >= 0) c[i] = Qwerty[k];
            }
            return new string(c);
        }

        static string Process(string s)
        {
            string low = s.ToLowerInvariant().Trim(' ', '.', '!', '?');
            // Only slash input and a lone ㅛ or ㅜ during a pending confirmation are remapped; other
            // Korean text is left as written.
            if (low.StartsWith("/"))
                low = JamoToQwerty(low); // 한글 키보드로 /ㅛ /ㅎㄴ 를 치는 경우 지원
            else if (Confirm.Has && (low == "ㅛ" || low == "ㅜ"))
                low = JamoToQwerty(low); // 답하려는 상황이 분명하면 한글 입력에서도 y/n부터 처리

            // 확인·취소. 확인 대기 중일 때만 yes/no 의 의미를 가진다.
            if (Confirm.Has)
            {
                // This check runs before the slash switch, so "/y" during a pending confirmation
                // goes through this branch and returns null, printing nothing here.
                if (low == "/y" || In(low, Yes))
                {
                    Confirm.Accept();
                    return null;
                }
                if (low == "/n" || In(low, No))
                {
                    Confirm.Cancel();
                    return "취소했습니다.";
                }
            }

            if (low.StartsWith("/"))
            {
                // "/humor 50" gives cmd "humor" and arg 50; if the second word has no digits, arg
                // stays -1.
                var parts = low.Substring(1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string cmd = parts.Length > 0 ? parts[0] : "";
                int arg = parts.Length > 1 ? Num(parts[1], @"(\d+)", -1) : -1;
                // Slash commands not listed here, such as /status, /abort and /stage, fall through
                // and are handled after the vessel check.
                switch (cmd)
                {
                    case "y":
                        if (!Confirm.Accept()) return "확인할 명령이 없습니다.";
                        return null;
                    case "n":
                        return Confirm.Cancel() ? "취소했습니다." : "취소할 명령이 없습니다.";
                    case "help": return Help;
                    case "clear": KORACore.ClearLog(); return null;
                    case "humor":
                        if (arg < 0) return "예: /humor 50";
                        return SetPersona(arg, -1);
                    case "honesty":
                        if (arg < 0) return "예: /honesty 100";
                        return SetPersona(-1, arg);
                    case "talk":
                        return SetTalk(parts.Length > 1 ? parts[1] : null);
                    case "llm":
                        return Brain.Configure(parts.Length > 1 ? parts[1] : null, parts.Length > 2 ? parts[2] : null);
                }
            }

            if (M(low, "^(도움말|도와줘|명령어|무엇을 할 수 있어|뭘 할 수 있어)\\s*[?？]?$")) return Help;
            if (M(low, "^(누구|너 누구야|넌 누구야|researcher|소개)\\s*[?？]?$")) return Lines.Who();
            // The pattern allows a missing number, and then Num returns -1 so SetPersona asks for
            // a value; "유머 30%" sets humor to 30.
            if (M(low, "^(유머|humor)\\s*\\d*\\s*%?\\s*[?？]?$")) return SetPersona(Num(low, @"(\d+)", -1), -1);
            if (M(low, "^(정직도|honesty)\\s*\\d*\\s*%?\\s*[?？]?$")) return SetPersona(-1, Num(low, @"(\d+)", -1));

            // Everything below needs a vessel; without one, only small talk or the reason text
            // from Controllable is returned.
            var v = KORACore.Controllable(out var why);
            if (v == null) return SmallTalk(low, null) ?? why;

            // 논블로킹 명령은 엔진 조종 중에도 처리된다.
            if (low == "/status") return Telemetry.Report(v);
            if (low == "/abort") return Controls.Abort(v);
            // Abort comes before the busy check so it can stop a running mission.
            if (M(low, "^(중단|멈춰|비상|/abort)\\s*[?？]?$")) return Controls.Abort(v);
            bool busy = MissionRunner.Busy;
            if (low == "/stage")
                return busy ? BusyMessage() : Controls.Stage(v);
            // 자동 비행
            string mission = Missions(low, v, busy);
            if (mission != null) return mission;

            if (M(low, "^(풀\\s*스로틀|전력|출력\\s*최대|throttle\\s*(to\\s*)?max)$"))
                return busy ? BusyMessage() : Controls.SetThrottle(v, 100f);
            if (M(low, "엔진\\s*(꺼|끄)"))
                return busy ? BusyMessage() : Controls.SetThrottle(v, 0f);
            // Num takes the first digit run in the whole line, so "스로틀 50" gives 50.
            if (M(low, "(스로틀|추력|출력)\\D*(\\d+)"))
            {
                if (busy) return BusyMessage();
                int p = Num(low, @"(\d+)", -1);
                if (p < 0) return "스로틀을 몇 %로 할까요? 예: 스로틀 50";
                return Controls.SetThrottle(v, p);
            }
            if (M(low, "(^스테이지|다음\\s*스테이지|stage)$"))
            {
                if (busy) return BusyMessage();
                // The lambda keeps v and stages only when the user later confirms.
                Confirm.Request(() => KORACore.Say(Controls.Stage(v)));
                return Lines.NeedConfirm("다음 스테이지를");
            }
            // Action groups are not blocked while a mission is busy.
            if (M(low, "(액션\\s*그룹|어션|group|그룹)\\D*(\\d+)"))
            {
                int g = Num(low, @"(\d+)", -1);
                if (g >= 0) return Controls.ActionGroup(v, g);
                return "몇 번 액션 그룹일까요? 예: 액션 그룹 3";
            }
            // Anti forms are tested before the plain ones because "노멀" and "타겟" occur inside
            // "안티노멀" and "안티 타겟".
            if (M(low, "안티노멀|^반노멀")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Antinormal);
            if (M(low, "안티\\s*타겟|반\\s*타겟|anti\\s*-?\\s*target")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.AntiTarget);
            if (M(low, "순행|프로그레이드"))
                return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Prograde);
            if (M(low, "역행|retrograde"))
                return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Retrograde);
            if (M(low, "노멀|normal")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Normal);
            if (M(low, "방사.{0,3}내측|radial\\s*i")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.RadialIn);
            if (M(low, "방사.{0,3}외측|radial\\s*o")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.RadialOut);
            // Plain "target" counts only at the end of the line, so "target lock" does not match
            // here.
            if (M(low, "목표\\s*차단|타겟\\s*차단|target$")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Target);
            if (M(low, "기동\\s*방향|maneuver")) return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.Maneuver);
            if (M(low, "조준\\s*해제|가만히|^정지$|stability|자유$"))
                return busy ? BusyMessage() : Controls.Point(v, VesselAutopilot.AutopilotMode.StabilityAssist);

            Device? dev = null;
            // The first matching device wins, so a line naming both SAS and RCS sets only SAS.
            if (M(low, "sas")) dev = Device.SAS;
            else if (M(low, "rcs")) dev = Device.RCS;
            else if (M(low, "낙하산|parachute")) dev = Device.Parachutes;
            else if (M(low, "태양|solar")) dev = Device.Solar;
            else if (M(low, "기어|착륙\\s*다리|gear")) dev = Device.Gear;
            else if (M(low, "조명|라이트|light")) dev = Device.Lights;
            else if (M(low, "브레이크|brake")) dev = Device.Brakes;
            if (dev != null)
                return Controls.SetDevice(v, dev.Value, OnOff(low));

            if (M(low, "연료|배터리|남은\\s*양|electric|잔량"))
                return Telemetry.ResourceReport(v);

            if (M(low, "상태|텔레|보고|telemetry"))
                return Telemetry.Report(v);

            // Any input that reaches here without matching a command gets a small-talk reply, or
            // the unknown-command line if none fits.
            return SmallTalk(low, v) ?? Lines.Unknown();
        }

        static string BusyMessage() => MissionCommands.BusyMessage();

        // "80km" 에서 80 (단위 생략도 킬로미터로 받아준다.)
        static double Km(string low, double fallback)
        {
            // The first number in the line is taken and the unit is optional, so "80km 궤도로 발사" and
            // "80 궤도" both give 80.
            var m = Regex.Match(low, @"(\d+(?:\.\d+)?)\s*(km|킬로|k\b)?", I);
            return m.Success && double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v : fallback;
        }

        /// <summary>
        /// Returns null when no mission keyword appears, so Process goes on to its other checks; a
        /// non-null result, even "", ends the parse.
        /// </summary>
        static string Missions(string low, Vessel v, bool busy)
        {
            bool launch = M(low, "궤도|발사|launch");
            bool circ = M(low, "원궤도|원형|원원|circ");
            var ap = Regex.Match(low, @"(원지점|apoapsis|\bap\b)\D*(\d+(?:\.\d+)?)", I);
            var pe = Regex.Match(low, @"(근지점|periapsis|\bpe\b)\D*(\d+(?:\.\d+)?)", I);
            bool node = M(low, "기동\\s*노드|노드");
            bool land = M(low, "착륙(?!\\s*다리)|내려앉|^착지|^ㅊㅈ");
            // Mission abort words count only while busy and only when the line is not a question.
            bool abort = busy && !LooksLikeQuestion(low) && M(low, "중단|멈춰|비상");
            if (!launch && !circ && !ap.Success && !pe.Success && !node && !land && !abort) return null;
            if (busy && abort) return Controls.Abort(v) ?? ""; // "" ends the parse: Finish has spoken
            // While busy, a launch command other than a circularize call goes straight to Launch
            // with 90 as the third argument.
            if (busy && launch && !circ) return MissionCommands.Launch(v, Km(low, -1), 90);
            if (busy) return BusyMessage();

            // The order sets priority: node, then circularize, then apoapsis or periapsis, then
            // launch, then land. "원궤도화" also matches the launch pattern through "궤도", but
            // circularize is checked first.
            if (node) return MissionCommands.ExecuteNode(v);
            // The second argument is false when the line has a word for lower or descending.
            if (circ) return MissionCommands.Circularize(v, !M(low, "낮|아래|하강"));
            if (ap.Success || pe.Success)
            {
                // If both apoapsis and periapsis appear, only apoapsis is changed; "원지점 250km"
                // calls ChangeOrbit(v, true, 250).
                var m = ap.Success ? ap : pe;
                return MissionCommands.ChangeOrbit(v, ap.Success,
                    double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            }
            // A word for horizontal or sideways changes the third argument from 90 to 0.
            if (launch) return MissionCommands.Launch(v, Km(low, -1), M(low, "수평|옆") ? 0f : 90f);
            return MissionCommands.Land(v);
        }

        static string SmallTalk(string low, Vessel v)
        {
            // A bare "뭐" or "어때" gets a status line; with no vessel the brief is the empty string.
            if (low.Length == 0 || M(low, "^(뭐|무슨|어때|어떻게)$")) return Lines.WhatsUp(v != null ? Telemetry.Brief(v) : "");
            if (M(low, "안녕|^하이|^헬로|반가")) return Lines.Greet();
            if (M(low, "고마|감사|thank")) return Lines.Thanks();
            if (M(low, "잘했|멋져|수고")) return Lines.Praise();
            if (M(low, "농담|재밌|웃겨")) return Lines.Joke();
            return null;
        }

        // /talk: 명령 모드(기본) / 잡담 모드 전환
        public static string SetTalk(string arg)
        {
            // Any argument other than on, off, their Korean forms or none returns usage help and
            // leaves the mode and saved settings unchanged.
            if (arg == "on" || arg == "켜") KORACore.TalkMode = true;
            else if (arg == "off" || arg == "꺼") KORACore.TalkMode = false;
            else if (string.IsNullOrEmpty(arg)) KORACore.TalkMode = !KORACore.TalkMode;
            else return "예: /talk on, /talk off (그냥 /talk 는 켜고 끄기)";
            KORACore.SaveSettings();
            // Switching talk mode on drops a pending staging confirmation so a later yes cannot
            // start it.
            if (KORACore.TalkMode) Confirm.Cancel(); // 대기 중이던 조종은 무효
            return KORACore.TalkMode
                ? "잡담 모드를 켰습니다. 이제 말씀을 명령으로 실행하지 않습니다. 조종하실 땐 /talk 로 꺼 주세요. (/abort 는 언제나 됩니다)"
                : "잡담 모드를 껐습니다. 다시 명령을 받습니다.";
        }

        /// <summary>
        /// -1 leaves a value unchanged; values above 100 become 100, and negatives are never
        /// stored.
        /// </summary>
        public static string SetPersona(int humor, int honesty)
        {
            if (humor < 0 && honesty < 0) return "몇 %로 할까요? 예: 유머 50";
            if (humor >= 0) KORACore.Humor = Math.Min(100, humor);
            if (honesty >= 0) KORACore.Honesty = Math.Min(100, honesty);
            KORACore.SaveSettings();
            string line = $"설정을 바꿨습니다. 유머 {KORACore.Humor}%, 정직도 {KORACore.Honesty}%.";
            // A humor value from 0 to 33 adds a dry remark to the reply.
            if (humor >= 0 && humor < 34) line += " ...재밌네요.";
            return line;
        }
    }
}
