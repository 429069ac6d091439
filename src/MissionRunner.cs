/*
 * Keeps at most one running mission in a static field. Start calls Begin before storing the
 * mission, so a Begin that throws leaves nothing running and only returns text to speak.
 * FixedUpdate ticks the mission each physics step. Completion, a thrown error, lost control and
 * Abort all end in Finish, which clears the field, calls Stop and zeroes the active vessel's
 * throttle. Reset drops the field without either step.
 */
using System;
using UnityEngine;

namespace KORA
{
    // Owns the running mission and ends it when it finishes, fails or loses control.
    public static class MissionRunner
    {
        static Mission current;

        public static Mission Current { get { return current; } }
        public static bool Busy { get { return current != null; } }

        // Returns null on success, otherwise what to say.
        public static string Start(Mission m)
        {
            // A second mission is refused while one runs; the caller gets the refusal text.
            if (current != null)
            {
                return "'" + current.Name + "' 수행 중입니다. 먼저 중단해 주세요.";
            }

            try
            {
                m.Begin();
                current = m;
                return null;
            }
            catch (MissionError e)
            {
                return "임무 시작 실패: " + e.Message;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return "임무 시작 실패: " + e.Message;
            }
        }

        public static void FixedUpdate()
        {
            if (current == null)
            {
                return;
            }
            string why;
            // Control counts as kept when Controllable returns non-null; the reason text is not
            // spoken.
            bool controllable = KORACore.Controllable(out why) != null;

            if (!controllable)
            {
                Finish("KORA 코어 신호를 잃었습니다. 임무를 중단합니다.");
                return;
            }

            try
            {
                // A true result ends the mission quietly; the mission speaks its own completion.
                if (current.Tick())
                {
                    Finish(null);
                }
            }
            catch (MissionError e)
            {
                Finish("임무 실패: " + e.Message);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish("임무 오류: " + e.Message);
            }
        }

        // Voice command. Returns false if nothing is running.
        public static bool Abort()
        {
            if (current == null)
            {
                return false;
            }
            Finish("임무를 중단했습니다. 스로틀 0.");
            return true;
        }

        static void Finish(string message)
        {
            Mission m = current;
            // Clearing the field before Stop means a Stop that throws still leaves the runner
            // idle.
            current = null;
            if (m != null)
            {
                m.Stop();
            }

            Vessel v = FlightGlobals.ActiveVessel;
            if (v != null)
            {
                // The throttle is zeroed both in the flight input state and in the vessel's own
                // control state.
                FlightInputHandler.state.mainThrottle = 0f;
                v.ctrlState.mainThrottle = 0f;
            }

            if (message != null)
            {
                KORACore.Say(message);
            }
        }

        public static void Reset()
        {
            // Unlike Finish, no Stop is called and the throttle is left alone.
            current = null;
        }
    }
}
