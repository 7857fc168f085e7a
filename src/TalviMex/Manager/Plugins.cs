using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public interface IPlugin
    {
        void Initialize();
    }

    public class AssemblyInfo
    {
        public AssemblyInfo(string title, Version version, Guid publicGuid) { throw null; }
        public AssemblyInfo(string title, string description, string author, Version version, Guid publicGuid) { throw null; }
        public string Title { get { throw null; } }
        public Version Version { get { throw null; } }
        public Guid PublicGuid { get { throw null; } }
    }

    public class PluginInfo
    {
        public PluginInfo(IPlugin plugin, AssemblyInfo info, string path) { throw null; }
        public IPlugin Plugin { get { throw null; } }
        public AssemblyInfo Info { get { throw null; } }
        public bool Enabled { get { throw null; } }
    }

    public static class PluginsManager
    {
        public static bool IsPluginInstalled(Guid id) { throw null; }
    }

    public interface IPrimitive { }

    public class ActionContext
    {
        public ActionContext(SessionProfile sessionProfile) { throw null; }
        public bool Cancel { set { throw null; } }
    }
    // third use of the name ErrorOccuredEventHandler (Worksheet.cs:3292); src must qualify it, see gaps.md
    public delegate void ErrorOccuredEventHandler(ActionContext context, string message);
    public delegate void PluginsRequestEventHandler(ActionContext context);
}
