/*
 * Adds chargeRate EC per second while the vessel is in direct sunlight and shows in the part menu
 * whether it is generating or shaded.
 */
using UnityEngine;

namespace KORA
{
    // Charges the vessel's EC in direct sunlight and shows whether it is
    // generating.
    public class ModuleKORASolar : PartModule
    {
        [KSPField]
        public float chargeRate = 10f;

        [KSPField(guiActive = true, guiName = "태양전지")]
        public string solarStatus = "";

        public override void OnFixedUpdate()
        {
            if (vessel == null)
            {
                return;
            }

            bool lit = vessel.directSunlight;
            if (lit)
            {
                // A negative request adds charge. 10 EC/s at a 0.02 s step adds 0.2 EC per step.
                part.RequestResource(PartResourceLibrary.ElectricityHashcode, -chargeRate * TimeWarp.fixedDeltaTime);
            }
            solarStatus = lit ? "발전 중 " + chargeRate.ToString("0.#") + "/s" : "그늘";
        }

        public override string GetInfo()
        {
            return "Solar cells: " + chargeRate.ToString("0.#") + " EC/s in sunlight.";
        }
    }
}
