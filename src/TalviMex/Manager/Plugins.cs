using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public interface IPlugin
    {
        void Initialize();
    }

    /// <summary>Describes an assembly (the application or a plug-in); two are equal when their PublicGuid is.</summary>
    public class AssemblyInfo
    {
        public AssemblyInfo(string title, Version version, Guid publicGuid) : this(title, string.Empty, string.Empty, version, publicGuid)
        {
        }

        public AssemblyInfo(string title, string description, string author, Version version, Guid publicGuid)
        {
            this.Title = title;
            this.Version = version;
            this.PublicGuid = publicGuid;
        }

        public string Title { get; private set; }
        public Version Version { get; private set; }
        public Guid PublicGuid { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as AssemblyInfo;
            return other != null && other.PublicGuid == this.PublicGuid;
        }

        public override int GetHashCode()
        {
            return this.PublicGuid.GetHashCode();
        }
    }

    public class PluginInfo
    {
        public PluginInfo(IPlugin plugin, AssemblyInfo info, string path)
        {
            this.Plugin = plugin;
            this.Info = info;
            this.Enabled = true;
        }

        public IPlugin Plugin { get; private set; }
        public AssemblyInfo Info { get; private set; }
        public bool Enabled { get; private set; }
    }

    public static class PluginsManager
    {
        /// <summary>Whether GlobalProfile.Plugins holds a plug-in with this id.</summary>
        public static bool IsPluginInstalled(Guid id)
        {
            foreach (PluginInfo plugin in GlobalProfile.Plugins)
                if (plugin.Info.PublicGuid == id)
                    return true;
            return false;
        }
    }

    /// <summary>Marks a drawn element that a region keeps (see RegionEvaluable.DeletedValues).</summary>
    public interface IPrimitive { }

    /// <summary>The context of an action (evaluation, file reading or writing) that a handler can cancel.</summary>
    public class ActionContext
    {
        public ActionContext(SessionProfile sessionProfile)
        {
        }

        public bool Cancel { get; set; }
    }

    public delegate void ErrorOccuredEventHandler(ActionContext context, string message);
    public delegate void PluginsRequestEventHandler(ActionContext context);
}
