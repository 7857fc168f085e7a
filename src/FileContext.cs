using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Control
{
    public class FileType
    {
        public FileType(string description, string[] extensions, FileBehavior behavior) { throw null; }
        public string[] Extensions { get { throw null; } }
        public FileBehavior Behavior { get { throw null; } }
    }

    public class FileContext : ActionContext
    {
        public FileContext(SessionProfile sessionProfile, string fileName) : base(sessionProfile) { throw null; }
        public SessionProfile SessionProfile { get; set; }
        public string FileName { get { throw null; } }
        public void UpdateFileName(string fileName) { throw null; }
        public string Extension { get { throw null; } }
        public bool Async { get { throw null; } }
        public bool SuppressUI { get; set; }
        internal bool infoOnly;
        internal bool outside;
        internal string homeFile;
        internal string backFile;
        internal WorksheetEditStatus worksheetStatus;
        public PagesOptions PagesOptions { get; set; }
        public PageModel PageModel { get; set; }
        public string Shortcut { get; set; }
        public Guid Id { get; set; }
        public int Revision { get; set; }
        public Version GeneratorVersion { get { throw null; } }
        public Rectangle RegionsBounds { set { throw null; } }
        public Dictionary<string, WorksheetInfo> MetaData { get; set; }
        public List<AssemblyInfo> Dependencies { get { throw null; } }
        public bool? ReadOnlySource { get { throw null; } }
        public Size WorksheetSize { set { throw null; } }
        public bool SaveInTempFile { get { throw null; } }
        public string SaveFileName { get { throw null; } }
        public void UpdateStatus(Worksheet worksheet, bool success) { throw null; }
        public void RaiseError(string message) { throw null; }
        // (ActionContext, string) delegate - NOT the src TalviMex.Control.ErrorOccuredEventHandler (see gaps.md)
        public event TalviMex.Manager.ErrorOccuredEventHandler ErrorOccured;
        public event PluginsRequestEventHandler PluginsRequested;
    }
}
