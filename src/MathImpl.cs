/*
 * Registers a "math" custom region type with the host, creating a MathRegion for each new region,
 * with no menu buttons and no clipboard formats. Initialize must run first, because both array
 * fields stay null until then.
 */
using System;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Plugin implements additional features for main application
    /// </summary>
    internal class MathImpl : IPluginCustomRegion, IPlugin, IDisposable
    {
        /// <summary>
        /// Set only by Initialize, to one required host assembly with minimum version 0.90.
        /// </summary>
        private AssemblyInfo[] dependences;
        private string[] supportedClipboardFormats;

        #region IPluginCustomRegion implementation
        string IPluginCustomRegion.TagName
        {
            get { return "math"; }
        }

        MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
        {
            // An empty array rather than null, so no menu items are added.
            return new MenuButton[0];
        }

        string[] IPluginCustomRegion.SupportedClipboardFormats
        {
            get { return this.supportedClipboardFormats; }
        }

        RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
        {
            // Each call builds a fresh region bound to the given session profile.
            return new MathRegion(sessionProfile);
        }
        #endregion IPluginCustomRegion implementation

        #region IPlugin implementation
        void IPlugin.Initialize()
        {
            this.dependences = new AssemblyInfo[]
            { 
                new AssemblyInfo("TalviMex Studio", new Version(0, 90), new Guid("{A37CBA83-B69C-4c71-9992-55FF666763BD}"))
            };
            this.supportedClipboardFormats = new string[0];
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
        #endregion IPlugin implementation
    }
}
