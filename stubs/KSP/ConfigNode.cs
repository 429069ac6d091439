// Stand-in for the game (KSP / Unity): ConfigNode, the game's cfg text format (name = value, nested NAME { }). Plain state, no physics or rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Keeps named string values and child nodes in lists and reads or writes them as cfg text: Parse
/// walks the lines with a stack of open nodes, cuts each line at //, splits a value at its first =,
/// and gives a bare { the name from the line before it. Save and ToString write all values before
/// any child node, one tab deeper per level.
/// </summary>
public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name = "";
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasValue(string name) { return values.Exists(v => v.name == name); }

    public string GetValue(string name)
    {
        Value v = values.Find(x => x.name == name);
        return v == null ? null : v.value;
    }

    public string[] GetValues(string name)
    {
        return values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();
    }

    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        Value v = values.Find(x => x.name == name);
        if (v != null) { v.value = value; return true; }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    public void AddValue(string name, string value) { values.Add(new Value(name, value ?? "")); }

    public ConfigNode GetNode(string name) { return nodes.Find(n => n.name == name); }
    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }

    public ConfigNode AddNode(string name)
    {
        ConfigNode n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }

    // The file's top-level values and nodes in one root node; null when the file is missing.
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        return Parse(File.ReadAllText(fileFullName, Encoding.UTF8));
    }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pendingName = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "}")
            {
                if (open.Count > 1) open.Pop();
                pendingName = null;
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq >= 0)
            {
                open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                continue;
            }
            if (line.EndsWith("{"))
            {
                string nodeName = line.Substring(0, line.Length - 1).Trim();
                if (nodeName.Length == 0) nodeName = pendingName ?? "";
                open.Push(open.Peek().AddNode(nodeName));
                pendingName = null;
                continue;
            }
            pendingName = line;
        }
        return root;
    }

    // Writes this node's values and nodes at the top level of the file.
    public bool Save(string fileFullName)
    {
        string dir = Path.GetDirectoryName(fileFullName);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        StringBuilder sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString(), new UTF8Encoding(false));
        return true;
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values) sb.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(indent).Append("}\n");
        }
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(name).Append("\n{\n");
        WriteBody(sb, 1);
        return sb.Append("}\n").ToString();
    }
}
