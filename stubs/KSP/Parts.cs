// Stand-in for the game (KSP / Unity): parts, part modules with their KSPField/KSPEvent reflection, resources and the stock modules the mod touches. Plain state, no physics or rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Imitates parts and their modules in plain memory. Modules read their [KSPField] values from a
/// config node by reflection and collect their [KSPEvent] methods as invokable events. Parts draw
/// resources from any tank on the vessel. The stock modules hold only the state the mod reads and
/// flip it directly.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
    public bool active = true;
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_Toggle : Attribute
{
    public string disabledText;
    public string enabledText;
}

public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool active;
    readonly PartModule module;
    readonly MethodInfo method;

    public BaseEvent(PartModule module, MethodInfo method, KSPEvent attr)
    {
        this.module = module; this.method = method;
        name = method.Name;
        guiName = string.IsNullOrEmpty(attr.guiName) ? method.Name : attr.guiName;
        guiActive = attr.guiActive;
        active = attr.active;
    }

    public void Invoke() { method.Invoke(module, null); }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> events = new List<BaseEvent>();

    public BaseEventList(PartModule module)
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        foreach (MethodInfo m in module.GetType().GetMethods(all))
        {
            KSPEvent attr = m.GetCustomAttribute<KSPEvent>(true);
            if (attr != null && m.GetParameters().Length == 0) events.Add(new BaseEvent(module, m, attr));
        }
    }

    public int Count { get { return events.Count; } }
    public BaseEvent this[string name] { get { return events.Find(e => e.name == name); } }
    public IEnumerator<BaseEvent> GetEnumerator() { return events.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public bool isEnabled = true;
    public string moduleName;

    BaseEventList events;
    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }

    public PartModule() { moduleName = GetType().Name; }

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnActive() { }
    public virtual void OnFixedUpdate() { }
    public virtual string GetInfo() { return ""; }

    static IEnumerable<FieldInfo> Fields(Type t)
    {
        for (; t != null && t != typeof(PartModule); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (f.GetCustomAttribute<KSPField>() != null) yield return f;
    }

    // Sets every [KSPField] named in the node, then OnLoad.
    public void Load(ConfigNode node)
    {
        // Only string, bool, int, float, double and enum fields are parsed. Fields of other types,
        // such as the vectors the game also reads, and values that fail to parse keep their
        // current value.
        foreach (FieldInfo f in Fields(GetType()))
        {
            string s = node.GetValue(f.Name);
            if (s == null) continue;
            object v = null;
            Type t = f.FieldType;
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) v = s;
            else if (t == typeof(bool)) { bool b; if (bool.TryParse(s, out b)) v = b; }
            else if (t == typeof(int)) { int i; if (int.TryParse(s, NumberStyles.Integer, inv, out i)) v = i; }
            else if (t == typeof(float)) { float x; if (float.TryParse(s, NumberStyles.Float, inv, out x)) v = x; }
            else if (t == typeof(double)) { double d; if (double.TryParse(s, NumberStyles.Float, inv, out d)) v = d; }
            else if (t.IsEnum) { object e; if (Enum.TryParse(t, s, true, out e)) v = e; }
            if (v != null) f.SetValue(this, v);
        }
        OnLoad(node);
    }

    // Writes the persistent [KSPField]s, then OnSave.
    public void Save(ConfigNode node)
    {
        foreach (FieldInfo f in Fields(GetType()))
            if (f.GetCustomAttribute<KSPField>().isPersistant)
                node.AddValue(f.Name, Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture));
        OnSave(node);
    }
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly Part part;
    readonly List<PartModule> modules = new List<PartModule>();
    public PartModuleList(Part part) { this.part = part; }

    public void Add(PartModule module) { module.part = part; modules.Add(module); }
    public int Count { get { return modules.Count; } }
    public PartModule this[int index] { get { return modules[index]; } }

    public List<T> GetModules<T>() where T : class
    {
        List<T> list = new List<T>();
        foreach (PartModule m in modules) { T t = m as T; if (t != null) list.Add(t); }
        return list;
    }

    public IEnumerator<PartModule> GetEnumerator() { return modules.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
    public Part part;
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly Part part;
    readonly List<PartResource> list = new List<PartResource>();
    public PartResourceList(Part part) { this.part = part; }

    public PartResource Add(PartResource r) { r.part = part; list.Add(r); return r; }
    public int Count { get { return list.Count; } }
    public PartResource this[int index] { get { return list[index]; } }
    public IEnumerator<PartResource> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public static class PartResourceLibrary
{
    // Resource id of a name: a fixed FNV-1a hash, the same in every run.
    public static int Id(string resourceName)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in resourceName ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }

    public static readonly int ElectricityHashcode = Id("ElectricCharge");
}

public class AvailablePart
{
    public string name = "";
    public string title = "";
}

public class ProtoCrewMember
{
    public string name = "";
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo = new AvailablePart();
    public int inverseStage;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public double temperature = 300, maxTemp = 2000, skinTemperature = 300, skinMaxTemp = 2000;
    public readonly PartModuleList Modules;
    public readonly PartResourceList Resources;

    public Part()
    {
        Modules = new PartModuleList(this);
        Resources = new PartResourceList(this);
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) { T t = m as T; if (t != null) return t; }
        return null;
    }

    // Takes (amount > 0) or stores (amount < 0) a resource across the vessel's parts,
    // this part first, within each tank's capacity. Returns the signed amount moved.
    public double RequestResource(int resourceID, double demand)
    {
        // No flow modes or crossfeed rules apply here: every part of the vessel may give or take,
        // unlike in the game.
        List<Part> parts = new List<Part> { this };
        if (vessel != null) foreach (Part p in vessel.parts) if (p != this) parts.Add(p);
        double left = Math.Abs(demand);
        foreach (Part p in parts)
            foreach (PartResource r in p.Resources)
            {
                if (left <= 0 || PartResourceLibrary.Id(r.resourceName) != resourceID) continue;
                double move = demand >= 0 ? Math.Min(left, r.amount) : Math.Min(left, r.maxAmount - r.amount);
                if (move <= 0) continue;
                r.amount += demand >= 0 ? -move : move;
                left -= move;
            }
        double moved = Math.Abs(demand) - left;
        return demand >= 0 ? moved : -moved;
    }
}

// ---- stock modules ----------------------------------------------------

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public bool flameout;
    public bool isOperational;
    public float realIsp;
    public float maxThrust;
    public float thrustPercentage = 100f;

    public void Activate()
    {
        if (!isEnabled) return;
        EngineIgnited = true;
        isOperational = true;
    }

    public void Shutdown() { EngineIgnited = false; }
}

public class ModuleResource
{
    public string name;
    public double rate;
}

public class ModuleResourceHandler
{
    public List<ModuleResource> inputResources = new List<ModuleResource>();
}

public class ModuleCommand : PartModule
{
    public int minimumCrew;
    public ModuleResourceHandler resHandler = new ModuleResourceHandler();

    // The part cfg's RESOURCE { name = ElectricCharge  rate = 0.02 } nodes become inputResources.
    public override void OnLoad(ConfigNode node)
    {
        ConfigNode[] res = node.GetNodes("RESOURCE");
        if (res.Length == 0) return;
        resHandler.inputResources.Clear();
        foreach (ConfigNode r in res)
        {
            double rate;
            double.TryParse(r.GetValue("rate"), NumberStyles.Float, CultureInfo.InvariantCulture, out rate);
            resHandler.inputResources.Add(new ModuleResource { name = r.GetValue("name"), rate = rate });
        }
    }
}

public class ModuleDockingNode : PartModule
{
    public string state = "Ready";
}

public enum AntennaType { INTERNAL, DIRECT, RELAY }

public class ModuleDataTransmitter : PartModule
{
    public AntennaType antennaType = AntennaType.DIRECT;
}

public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    public deploymentStates deploymentState = deploymentStates.STOWED;

    // A stowed or armed chute opens (semi-deployed); a deployed or cut one stays as it is.
    public void Deploy()
    {
        // Goes straight to semi-deployed, whereas the game's Deploy only arms the chute and opens
        // it later when conditions allow.
        if (deploymentState == deploymentStates.STOWED || deploymentState == deploymentStates.ACTIVE)
            deploymentState = deploymentStates.SEMIDEPLOYED;
    }
}

public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, EXTENDING, EXTENDED, RETRACTING, BROKEN }
    public DeployState deployState = DeployState.RETRACTED;

    // A broken part stays broken.
    public void Extend() { if (deployState != DeployState.BROKEN) deployState = DeployState.EXTENDED; }
    /// <summary>
    /// Extend and Retract are both instant here, with no EXTENDING or RETRACTING phase or animation
    /// as in the game.
    /// </summary>
    public void Retract() { if (deployState != DeployState.BROKEN) deployState = DeployState.RETRACTED; }
}

public class ModuleDeployableSolarPanel : ModuleDeployablePart { }
