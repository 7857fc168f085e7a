using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A file format handled by a file-type plugin. Extensions carry the leading dot.
    /// </summary>
    public class FileType
    {
        public FileType(string description, string[] extensions, FileBehavior behavior)
        {
            this.Description = description;
            this.Extensions = extensions;
            this.Behavior = behavior;
        }

        public string Description { get; private set; }
        public string[] Extensions { get; private set; }
        public FileBehavior Behavior { get; private set; }
    }

    /// <summary>
    /// What DataFiles and a file-type plugin exchange for one open or save: the file name, the
    /// worksheet properties written to or read from the file, and the error and completion
    /// notices. A full-worksheet action (outside) is the default.
    /// </summary>
    public class FileContext : ActionContext
    {
        public FileContext(SessionProfile sessionProfile, string fileName) : base(sessionProfile)
        {
            this.SessionProfile = sessionProfile;
            this.FileName = fileName;
            this.outside = true;
            this.homeFile = string.Empty;
            this.backFile = string.Empty;
            this.Shortcut = string.Empty;
            this.Id = Guid.NewGuid();
            this.Revision = 1;
            this.GeneratorVersion = GlobalProfile.Info.Version;
            this.OutputUnitsSystem = UnitsManager.DefaultUnitsSystemName;
            this.PagesOptions = new PagesOptions();
            this.PageModel = new PageModel(sessionProfile.PageModel);
            this.MetaData = new Dictionary<string, WorksheetInfo>();
            this.Dependencies = new List<AssemblyInfo>();
        }

        public SessionProfile SessionProfile { get; set; }
        public string FileName { get; private set; }
        public void UpdateFileName(string fileName) { this.FileName = fileName; }
        public string Extension { get { return Path.GetExtension(this.FileName ?? string.Empty); } }
        /// <summary>
        /// Set, the plugin's work after parsing (open) or the whole save runs on a background
        /// thread, and the result arrives through Completed.
        /// </summary>
        public bool Async { get; set; }
        public bool SuppressUI { get; set; }
        internal bool infoOnly;
        internal bool outside;
        // Read from and written to the file by the plugin, so visible to plugin assemblies.
        public string homeFile;
        public string backFile;
        public WorksheetEditStatus worksheetStatus;
        public PagesOptions PagesOptions { get; set; }
        public PageModel PageModel { get; set; }
        public string Shortcut { get; set; }
        public Guid Id { get; set; }
        public int Revision { get; set; }
        public bool AutoEvaluation { get; set; }
        public string OutputUnitsSystem { get; set; }
        public Version GeneratorVersion { get; set; }
        public Rectangle RegionsBounds { get; set; }
        public Dictionary<string, WorksheetInfo> MetaData { get; set; }
        public List<AssemblyInfo> Dependencies { get; private set; }
        public bool? ReadOnlySource { get; set; }
        public Size WorksheetSize { get; set; }
        /// <summary>
        /// Set, the caller writes to SaveFileName, and a successful save then replaces FileName.
        /// </summary>
        public bool SaveInTempFile { get; set; }
        public string SaveFileName { get { return this.SaveInTempFile ? this.FileName + ".tmp" : this.FileName; } }
        public bool Success { get; private set; }

        public event IOActionCompletedEventHandler Completed;

        public void UpdateStatus(Worksheet worksheet, bool success)
        {
            this.Success = success;
            if (this.Completed != null)
                this.Completed(worksheet, success);
        }

        public void RaiseError(string message)
        {
            if (this.ErrorOccured != null)
                this.ErrorOccured(this, message);
        }

        public event TalviMex.Manager.ErrorOccuredEventHandler ErrorOccured;
        public event PluginsRequestEventHandler PluginsRequested;
    }
}
