/*
 * Supplies KORA's chat sentences in Korean. Most methods pick at random from one of three arrays,
 * chosen by the humor setting's tier, so the same event reads dry, neutral or joking. A few
 * messages use fixed wording no matter the humor setting. Callers pass in numbers, names or a
 * status summary, which are joined into the text.
 */
using UnityEngine;

namespace KORA
{
    public static class Lines
    {
        /// <summary>
        /// Appended to every Unknown reply, so the user always sees sample commands and the /help
        /// pointer.
        /// </summary>
        private const string Examples = " 예: '상태 어때', '스로틀 50', 'SAS 켜', '프로그레이드로 돌려'. 전체 목록은 /help.";

        // 유머(톤) 설정 3단계
        private static int Tier { get { return KORACore.Humor < 34 ? 0 : KORACore.Humor < 67 ? 1 : 2; } }

        /// <summary>
        /// Tier maps Humor 0–33 to the first array, 34–66 to the second and 67 and up to the third;
        /// for Humor 50 the second array is used. The int overload of Random.Range excludes its
        /// upper bound, so the index stays within the array.
        /// </summary>
        private static string Pick(string[] serious, string[] normal, string[] funny)
        {
            string[] a = Tier == 0 ? serious : Tier == 1 ? normal : funny;
            return a[Random.Range(0, a.Length)];
        }

        public static string Wake()
        {
            return Pick(
                new[] { "KORA 온라인. 모든 시스템 정상입니다." },
                new[] { "KORA 온라인. 무엇을 도와드릴까요?", "KORA 기동 완료. 말씀만 하세요." },
                new[] { "KORA 온라인. 오늘은 폭발 없이 가 보죠.", "깨어났습니다. 커피는 없지만 궤도역학은 있습니다." });
        }

        public static string Sleep()
        {
            return Pick(new[] { "KORA 오프라인." }, new[] { "대기 모드로 전환합니다." },
                new[] { "잠깐 눈 붙이겠습니다. 아무것도 터뜨리지 마세요." });
        }

        public static string Ok()
        {
            return Pick(new[] { "완료했습니다." }, new[] { "완료했습니다.", "처리했습니다." },
                new[] { "완료했습니다. 박수는 생략하셔도 됩니다.", "됐습니다. 쉬운 일이었죠." });
        }

        public static string Unknown()
        {
            return Pick(
                new[] { "명령을 인식하지 못했습니다." + Examples },
                new[] { "무슨 말씀인지 모르겠습니다." + Examples },
                new[] { "번역 회로가 고장 난 것 같습니다. 조종사님 말고 제 쪽이요." + Examples });
        }

        public static string Greet()
        {
            return Pick(
                new[] { "안녕하세요. 명령을 기다리겠습니다." },
                new[] { "안녕하세요. 오늘은 어디로 가시나요?", "오셨군요. 상태 보고가 필요하면 말씀하세요." },
                new[] { "안녕하세요. 오늘의 목표: 폭발 0회.", "반갑습니다. 커벌들은 이미 헬멧 썼습니다." });
        }

        public static string Thanks()
        {
            return Pick(new[] { "확인했습니다." }, new[] { "천만에요.", "별말씀을요." },
                new[] { "천만에요. 팁은 연료로 받습니다.", "고마우시면 다음엔 착륙 다리 좀 달아 주세요." });
        }

        public static string Praise()
        {
            return Pick(new[] { "확인했습니다." }, new[] { "감사합니다. 계속 가시죠." },
                new[] { "알고 있습니다. 그래도 듣기 좋네요.", "칭찬 저장 완료. 나중에 꺼내 쓰겠습니다." });
        }

        public static string Joke()
        {
            // Tier 0 returns before Pick, so the first array passed below is not reached.
            if (Tier == 0) return "유머 설정이 낮습니다. 농담은 비활성 상태입니다.";
            return Pick(
                new[] { "" },
                new[] { "로켓 공학은 쉽습니다. 어려운 건 로켓이 원래 모양으로 남는 거죠." },
                new[]
                {
                    "커벌 우주 프로그램 안전 수칙 1조: 헬멧. 2조: 없음.",
                    "궤도란 계속 떨어지는데 땅을 계속 놓치는 겁니다. 해 보시면 쉽습니다.",
                    "스테이지 분리 버튼은 '이거 뭐지?' 버튼이 아닙니다. 경험에서 드리는 말씀입니다.",
                });
        }

        /// <summary>
        /// brief is appended after the tier phrase, so the status summary comes last.
        /// </summary>
        public static string WhatsUp(string brief)
        {
            return Pick(new[] { "대기 중입니다. " + brief }, new[] { "계기판 감시 중입니다. " + brief },
                new[] { "숫자 구경 중입니다. 재밌는 건 없네요. " + brief });
        }

        public static string Who()
        {
            return Pick(
                new[] { "KORA, Kerbal Onboard Robotic Assistant입니다. 이 기체의 보조 비행 컴퓨터입니다." },
                new[] { "KORA입니다. 이 기체에 탑재된 보조 로봇이고, 상태 보고와 조종, 잔소리를 맡고 있습니다." },
                new[] { "KORA입니다. 조종사님보다 계산은 빠르고 겁은 없습니다. 이 기체의 보조 로봇입니다." });
        }

        public static string NeedConfirm(string what)
        {
            // Fixed wording at every humor level; it names the /y and /n replies the user must
            // give.
            return what + " 실행할까요? /y 확인, /n 취소.";
        }

        public static string Staged(int stage)
        {
            return Pick(new[] { "스테이지 활성화. 현재 스테이지 " + stage + "입니다." },
                new[] { "스테이지 활성화. 현재 " + stage + "단입니다." },
                new[] { "스테이지 분리. 떨어진 부품에게 잠깐 묵념을. 현재 " + stage + "단입니다." });
        }

        public static string FuelLow(string res, int pct)
        {
            return Pick(
                new[] { "주의: " + res + " " + pct + "% 남았습니다." },
                new[] { "주의: " + res + " " + pct + "%. 계획을 세워 두세요." },
                new[] { res + " " + pct + "%. 걸어서 돌아가실 생각이 아니면 지금 결정하세요." });
        }

        public static string FuelCritical(string res, int pct)
        {
            // Unlike FuelLow, this ignores the humor tier and always uses the same warning.
            return "경고: " + res + " " + pct + "%. 거의 바닥입니다.";
        }

        public static string OrbitReached(string body)
        {
            return Pick(new[] { body + " 궤도 진입을 확인했습니다." }, new[] { body + " 궤도 진입. 잘하셨습니다." },
                new[] { body + " 궤도 진입. 축하합니다, 이제 떨어지는 걸 계속 놓치는 중입니다." });
        }

        public static string Landed(string body, bool splashed)
        {
            // The noun is chosen by splashed; the tier-0 sentence also adds the object particle
            // matching it, 를 after 착수 and 을 after 착륙.
            string how = splashed ? "착수" : "착륙";
            return Pick(new[] { body + " 표면 " + how + (splashed ? "를" : "을") + " 확인했습니다." }, new[] { body + " 표면 " + how + ". 기체 무사합니다." },
                new[] { body + " 표면 " + how + ". 부품 수가 출발 때와 같길 바랍니다." });
        }
    }
}
