// Stand-in for the MechJeb2 mod (another mod, not had here): only what KORA's MechJebBridge
// reaches by reflection. Plain state: starting a module enables it and sets a status, stopping
// clears both. It flies nothing.

using System.Collections.Generic;

namespace MuMech
{
    public static class VesselExtensions
    {
        static readonly Dictionary<Vessel, MechJebCore> cores = new Dictionary<Vessel, MechJebCore>();

        // One core per vessel.
        public static MechJebCore GetMasterMechJeb(this Vessel vessel)
        {
            MechJebCore core;
            if (!cores.TryGetValue(vessel, out core)) cores[vessel] = core = new MechJebCore();
            return core;
        }
    }

    public class MechJebCore
    {
        readonly List<ComputerModule> modules = new List<ComputerModule>
        {
            new MechJebModuleNodeExecutor(), new MechJebModuleLandingAutopilot(),
            new MechJebModuleAscentAutopilot(), new MechJebModuleAscentGuidance()
        };

        public ComputerModule GetComputerModule(string type)
        {
            return modules.Find(m => m.GetType().Name == type);
        }
    }

    public class EditableDouble
    {
        public double val;
    }

    public abstract class ComputerModule
    {
        public bool enabled;
        public string status;

        protected void Run(string what)
        {
            enabled = true;
            status = what;
        }

        protected void Halt()
        {
            enabled = false;
            status = null;
        }
    }

    // Users of a module; the module is enabled while it has any.
    public class UserPool
    {
        readonly HashSet<object> users = new HashSet<object>();
        readonly ComputerModule module;
        readonly string status;

        public UserPool(ComputerModule module, string status)
        {
            this.module = module;
            this.status = status;
        }

        public bool Contains(object user)
        {
            return users.Contains(user);
        }

        public void Add(object user)
        {
            users.Add(user);
            module.enabled = true;
            module.status = status;
        }

        public void Remove(object user)
        {
            users.Remove(user);
            if (users.Count > 0) return;
            module.enabled = false;
            module.status = null;
        }
    }

    public class MechJebModuleNodeExecutor : ComputerModule
    {
        public bool autowarp;

        /// <summary>
        /// The controller argument is ignored here, unlike MechJeb, where this call adds the
        /// controller as a user of the module.
        /// </summary>
        public void ExecuteOneNode(object controller) { Run("Executing node"); }

        public void Abort() { Halt(); }
    }

    public class MechJebModuleLandingAutopilot : ComputerModule
    {
        public bool deployGears;
        public bool deployChutes;

        public void LandUntargeted(object controller) { Run("Landing"); }

        public void StopLanding() { Halt(); }
    }

    public class MechJebModuleAscentAutopilot : ComputerModule
    {
        public EditableDouble desiredOrbitAltitude = new EditableDouble();
        public bool autostage;
        public readonly UserPool users;

        public MechJebModuleAscentAutopilot() { users = new UserPool(this, "Ascent"); }
    }

    public class MechJebModuleAscentGuidance : ComputerModule
    {
        public EditableDouble desiredInclination = new EditableDouble();
    }
}
