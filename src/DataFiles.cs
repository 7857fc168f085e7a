/*
 * Opens and saves worksheets through file-type plugins. Both directions walk the enabled plugins
 * that implement IPluginHandleFileTypes and take the first one whose declared file types match the
 * extension and the needed behavior. That plugin's work is handed to an OpenContext or
 * SaveContext, which runs on the calling thread or, when the context is Async, on a background STA
 * thread. Each operation creates a history transaction that the context object disposes when it
 * finishes. When no plugin takes the file, the transaction is disposed here and failure is
 * reported through FileContext.UpdateStatus.
 */
namespace TalviMex.Control
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Runtime.CompilerServices;

    public static class DataFiles
    {
        /// <summary>
        /// Cache for HandleFileTypesPlugins, filled on the first read and not rebuilt afterwards.
        /// </summary>
        private static List<TalviMex.Manager.PluginInfo> handleFileTypesPlugins;

        private static IEnumerable<TalviMex.Manager.PluginInfo> HandleFileTypesPlugins 
        {
            get
            {
                // Built once by filtering GlobalProfile.Plugins in its own order, so list order
                // decides which plugin wins when several handle one extension. Enabled is not
                // checked here but at each use, so enabling or disabling a plugin later still
                // takes effect.
                if (DataFiles.handleFileTypesPlugins == null)
                { 
                    DataFiles.handleFileTypesPlugins = new List<TalviMex.Manager.PluginInfo>(TalviMex.Manager.GlobalProfile.Plugins.Count);
                    foreach (TalviMex.Manager.PluginInfo mem in TalviMex.Manager.GlobalProfile.Plugins)
                    {
                        if (mem.Plugin is IPluginHandleFileTypes)
                            DataFiles.handleFileTypesPlugins.Add(mem);
                    }
                }
                return DataFiles.handleFileTypesPlugins;
            } 
        }

        /// <summary>
        /// Copies the UI suppression flag to the worksheet and wraps the plugin open in an outer
        /// history transaction. Returns false when no plugin accepted the stream. With Async, true
        /// only means the open thread was started.
        /// </summary>
        public static bool OpenFileType(Stream stream, Worksheet worksheet, FileContext context)
        {
            OpenContext data;

            worksheet.Params.SuppressUI = context.SuppressUI; 
            using (worksheet.History.CreateTransaction(context.infoOnly))
            {
                if (!OpenFileType(stream, worksheet, context, out data))
                    return false;
            }
            // A synchronous open marks the history initial only here, after the transaction
            // above has recorded the loaded regions.
            if (!context.Async && context.outside && !context.infoOnly)
                worksheet.History.MarkAsInitial();
            return true;
        }

        private static bool OpenFileType(Stream stream, Worksheet worksheet, FileContext context, out OpenContext data)
        {
            List<RegionBase> regions = new List<RegionBase>();
            // This transaction belongs to OpenContext, which disposes it in Open, possibly on the
            // background thread. When no plugin opens the file, or one throws, it is disposed
            // here.
            HistoryManager.Transaction transaction = worksheet.History.CreateTransaction(context.infoOnly);
            // OpenContext receives the regions list that the plugin fills; OpenContext.Open later
            // turns that list into worksheet regions.
            data = new OpenContext(worksheet, regions, context, transaction);

            foreach (TalviMex.Manager.PluginInfo pi in HandleFileTypesPlugins)
            {
                if (!pi.Enabled) continue;

                IPluginOpenFileTypes plugin = pi.Plugin as IPluginOpenFileTypes;
                // With an explicit extension, plugins that do not declare it with Open are
                // skipped. With no extension, every plugin with an open interface is tried.
                if (plugin == null || (!string.IsNullOrEmpty(context.Extension) && !IsHandledByPlugin(plugin, context.Extension, FileBehavior.Open)))
                    continue;

                if (string.IsNullOrEmpty(context.Extension))
                {
                    bool success = false;
                    foreach (FileType fileType in plugin.FileTypesHandled)
                    {
                        if ((fileType.Behavior & FileBehavior.Open) == FileBehavior.Open && fileType.Extensions.Length > 0)
                        {
                            string defaultFileName = context.FileName;
                            // The plugin sees a file name carrying the candidate extension. For
                            // example, FileName "data" with a first extension ".ext" is tried as
                            // "data.ext". The original name is restored in finally for later
                            // attempts and for the caller.
                            context.UpdateFileName(context.FileName + fileType.Extensions[0]);
                            try
                            {
                                if (plugin.OpenFileType(stream, regions, context))
                                {
                                    success = true;
                                    break;
                                }
                                // A failed attempt may have read part of the stream, so it is
                                // rewound for the next file type.
                                stream.Position = 0;
                            }
                            catch
                            {
                                // A throwing attempt may have read part of the stream, so it is
                                // rewound for the next file type.
                                stream.Position = 0;
                            }
                            finally
                            {
                                context.UpdateFileName(defaultFileName);
                            }
                        }
                    }
                    // When none of this plugin's file types read the stream, the next plugin is
                    // tried with the same stream.
                    if (!success) 
                        continue;
                }
                else
                {
                    // With an explicit extension, an exception from the plugin reaches the caller,
                    // which reports it; the transaction is disposed first.
                    try
                    {
                        if (!plugin.OpenFileType(stream, regions, context))
                            continue;
                    }
                    catch
                    {
                        transaction.Dispose();
                        throw;
                    }
                }

                // The plugin has already read the stream on the calling thread. The background
                // thread only applies the parsed regions, so the caller's stream may be closed
                // once this method returns.
                if (context.Async)
                {
                    Thread thread = new Thread(new ParameterizedThreadStart(data.Open));
                    thread.Name = "TalviMex Studio Open file thread";
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start(plugin);
                }
                else
                    data.Open(plugin);
                // Only the first plugin that reads the stream is used; later plugins are not
                // consulted.
                return true;
            }

            transaction.Dispose();
            context.UpdateStatus(worksheet, false);
            return false;
        }
        
        /// <summary>
        /// File-path entry point. A missing or empty name is reported by message box, or by
        /// RaiseError when SuppressUI is set. Exceptions from opening or parsing, including the one
        /// rethrown above, are reported the same way, and false is returned.
        /// </summary>
        public static bool OpenFileType(Worksheet worksheet, FileContext context)
        {
            if (string.IsNullOrEmpty(context.FileName) || !File.Exists(context.FileName)) 
            {
                if(!context.SuppressUI) 
                    TalviMex.Manager.MessageBox.Show(TalviMex.Manager.GeneralException.GetErrorText(context.SessionProfile, TalviMex.Manager.Errors.FileDoesNotExist) + context.FileName, TalviMex.Manager.GlobalProfile.Info.Title);
                else
                    context.RaiseError(TalviMex.Manager.GeneralException.GetErrorText(context.SessionProfile, TalviMex.Manager.Errors.FileDoesNotExist) + context.FileName);
                return false;
            }
            try 
            {
                // The file is opened read-only with FileShare.Read and closed when the stream
                // overload returns.
                using (FileStream stream = new FileStream(context.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return OpenFileType(stream, worksheet, context);
            }
            catch (Exception e) 
            {
                if (!context.SuppressUI)
                    TalviMex.Manager.MessageBox.Show(context.FileName + Environment.NewLine + e.Message, TalviMex.Manager.GlobalProfile.Info.Title);
                else
                    context.RaiseError(e.Message);
            }
            return false;
        }

        /// <summary>
        /// With Async, Success is read as soon as the thread starts; the final outcome arrives
        /// through context.UpdateStatus.
        /// </summary>
        public static bool SaveFileType(Stream stream, Worksheet worksheet, FileContext context)
        {
            SaveContext data;
            SaveFileType(stream, worksheet, context, out data);
            return data.Success;
        }

        private static void SaveFileType(Stream stream, Worksheet worksheet, FileContext context, out SaveContext data)
        {
            // Worksheet settings are copied into the context so the plugin can write them next to
            // the regions.
            context.worksheetStatus = worksheet.Status;
            context.PagesOptions = worksheet.PagesOptions;
            context.Shortcut = worksheet.Params.Shortcut;
            context.PageModel = worksheet.PageModel;
            context.Id = worksheet.Params.Id;
            context.Revision = worksheet.Params.Revision;
            context.AutoEvaluation = worksheet.Params.AutoEvaluation;
            context.OutputUnitsSystem = worksheet.Params.OutputUnitsSystem;
            context.SessionProfile = worksheet.SessionProfile;
            // Bounds are requested with the negated outside flag, so a save of the whole sheet and
            // a save of part of it ask for different bounds.
            context.RegionsBounds = worksheet.GetRegionsBounds(!context.outside);

            if (context.outside)
            {
                context.MetaData = worksheet.MetaData;

                foreach (RegionBase mem in worksheet.GetRegionsEnumeratorInternal())
                {
                    // Dependencies are gathered only for a whole-sheet save. Each entry is added
                    // once, even when several regions share it.
                    for (int i = mem.Dependences.Count - 1; i >= 0; i--)
                    {
                        if (!context.Dependencies.Contains(mem.Dependences[i]))
                            context.Dependencies.Add(mem.Dependences[i]);
                    }

                    // A region made by a custom region plugin adds the info of the first enabled
                    // plugin whose assembly defines the region's type.
                    foreach (TalviMex.Manager.PluginInfo pi in Worksheet.CustomRegionPlugins)
                    {
                        if (!pi.Enabled) continue;
                        if (mem.GetType().Assembly == pi.Plugin.GetType().Assembly)
                        {
                            if (!context.Dependencies.Contains(pi.Info))
                                context.Dependencies.Add(pi.Info);
                            break;
                        }
                    }
                }
            }

            // The SaveContext takes ownership of both the stream and this transaction and disposes
            // them in Save and FinalizeSave.
            HistoryManager.Transaction transaction = worksheet.History.CreateTransaction(context.infoOnly);
            data = new SaveContext(worksheet, context, stream, transaction);

            foreach (TalviMex.Manager.PluginInfo pi in HandleFileTypesPlugins)
            {
                if (!pi.Enabled) continue;

                IPluginSaveFileTypes plugin = pi.Plugin as IPluginSaveFileTypes;
                if (plugin == null || !IsHandledByPlugin(plugin, context.Extension, FileBehavior.Save))
                    continue;

                // The regions enumerator is set to filter protected regions unless the plugin's
                // public GUID and title match one of the two pairs checked here. This must happen
                // before the plugin starts enumerating, because SetProtected throws after that.
                if(pi.Info.PublicGuid != new Guid("8ec52daf-bcdb-4e5c-8e07-fade44a14e50") || pi.Info.Title != "TalviMex Studio Files Plugin")
                if(pi.Info.PublicGuid != new Guid("6f35ebbb-c6b0-456b-a322-015e7c2f896e") || pi.Info.Title != "TalviMex Viewer Files Plugin")
                data.SetProtected();

                // As with open, only the first matching enabled plugin saves; the method returns
                // right after handing it the work.
                if (context.Async)
                {
                    Thread thread = new Thread(new ParameterizedThreadStart(data.Save));
                    thread.Name = "TalviMex Studio Save file thread";
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start(plugin);
                }
                else
                    data.Save(plugin);
                return;
            }

            // With no plugin for the extension, the stream and the transaction are disposed here
            // and failure is reported through UpdateStatus.
            stream.Dispose();
            transaction.Dispose();
            context.UpdateStatus(worksheet, false);
        }

        /// <summary>
        /// Shows the exception message, or raises it through the context when UI is suppressed; it
        /// does not rethrow.
        /// </summary>
        private static void NotifyError(Exception e, FileContext context)
        {
            if (!context.SuppressUI)
                TalviMex.Manager.MessageBox.Show(e.Message, TalviMex.Manager.GlobalProfile.Info.Title);
            else
                    context.RaiseError(e.Message);
        }

        /// <summary>
        /// Extensions are compared without regard to case, and every bit of fileBehavior must be
        /// set in the file type. For example, asking for Open|Update (5) fails against a type
        /// declared Open|Save (3), since 3 &amp; 5 is 1.
        /// </summary>
        private static bool IsHandledByPlugin(IPluginHandleFileTypes plugin, string extension, FileBehavior fileBehavior)
        {
            foreach (FileType fileType in plugin.FileTypesHandled) 
            {
                foreach(string mem in fileType.Extensions)
                {
                    if (string.Compare(extension, mem, ignoreCase: true) == 0 && (fileType.Behavior & fileBehavior) == fileBehavior)
                        return true;
                }
            }
            return false;
        }

        #region OpenContext
        /// <summary>
        /// Carries everything Open needs, so the same call works directly or as a
        /// ParameterizedThreadStart target.
        /// </summary>
        private class OpenContext
        {
            private Worksheet Sheet { get; set; }
            private List<RegionBase> Regions { get; set; }
            private FileContext Context { get; set; }
            private HistoryManager.Transaction Transaction { get; set; }
            
            public bool Success { get; private set; }
            
            public OpenContext(Worksheet sheet, List<RegionBase> regions, FileContext context, HistoryManager.Transaction transaction)
            {
                this.Sheet = sheet;
                this.Regions = regions;
                this.Context = context;
                this.Transaction = transaction;
            }

            /// <summary>
            /// Disposes the open transaction once the sheet settings and regions are applied.
            /// Success is set inside that block, so it stays false if applying throws. The argument
            /// is not read.
            /// </summary>
            public void Open(object arg)
            {
                using (Transaction)
                {
                    if (Context.outside)
                    {
                        Sheet.Params.Shortcut = Context.Shortcut;
                        Sheet.Status = Context.worksheetStatus;
                        Sheet.MetaData = Context.MetaData;
                        Sheet.PageModel = Context.PageModel;
                        Sheet.PagesOptions = Context.PagesOptions;
                        Sheet.Params.Id = Context.Id;
                        Sheet.Params.Revision = Context.Revision;
                        // AutoEvaluation stays the host's: Worksheet.Test turns it off so that
                        // opening does not evaluate before it compares.
                        Sheet.Params.OutputUnitsSystem = Context.OutputUnitsSystem;
                        Sheet.Params.GeneratorVersion = Context.GeneratorVersion;
                        Sheet.Params.Title = Path.GetFileName(Context.FileName);
                        // A read-only source leaves the sheet with an empty file name while the
                        // title still shows the file's name.
                        Sheet.Params.FileName = Context.ReadOnlySource == true ? string.Empty : Context.FileName;
                    }

                    Sheet.GenerateOffset();
                    // The offset is generated before the regions are created so that placement can
                    // use it.
                    Sheet.CreateRegions(Regions, Context.outside, LocationCorrectionMode.CorrectWithCursor);
                    
                    if (!Context.outside)
                    {
                        // When the content is inserted into an existing sheet, the inserted
                        // regions that are visible are selected.
                        RegionsEnumerator regions = new RegionsEnumerator(Regions);
                        while (regions.MoveNext())
                        {
                            if (regions.Visible)
                                regions.Current.Selected = true;
                        }
                    }
                    
                    Success = true;
                }

                // Resizing and marking the history initial are skipped for info-only opens. For a
                // whole-file open, the history marked initial here is the one already holding the
                // transaction that has just been disposed.
                if (!Context.infoOnly)
                {
                    Sheet.WorksheetResizer();
                    if (Context.outside)
                        Sheet.History.MarkAsInitial();
                }

                Context.UpdateStatus(Sheet, Success);
            }
        }
        #endregion

        #region SaveContext
        /// <summary>
        /// State for one save, run directly or as a thread start target. The enumerator passed to
        /// the plugin is built in the constructor so that SetProtected can change it before use.
        /// </summary>
        private class SaveContext
        {
            private Worksheet Sheet { get; set; }
            private RegionsEnumerator Regions { get; set; }
            private FileContext Context { get; set; }
            private Stream Stream { get; set; }
            private HistoryManager.Transaction Transaction { get; set; }

            public bool Success { get; private set; }
            public bool UpdateSupported { get; private set; }

            public SaveContext(Worksheet sheet, FileContext context, Stream stream, HistoryManager.Transaction transaction)
            {
                this.Sheet = sheet;
                this.Context = context;
                this.Stream = stream;
                this.Transaction = transaction;
                this.Regions = Sheet.GetRegionsEnumeratorInternal();
                // A partial save, where outside is false, makes the enumerator skip regions that
                // are not selected.
                this.Regions.FilterNonSelected = !context.outside;
            }

            public void SetProtected()
            {
                // CurrentIndex above -1 means enumeration has begun, and the filter can no longer
                // change.
                if (Regions.CurrentIndex > -1)
                    throw new InvalidOperationException("Save context is already in use and connot be changed.");
                Regions.filterProtected = true;
            }

            /// <summary>
            /// The worksheet is marked Saving while the plugin writes, and the previous status is
            /// restored in finally. A plugin exception is reported through NotifyError and not
            /// rethrown, so FinalizeSave still runs and reports failure.
            /// </summary>
            public void Save(object plugIn)
            {
                IPluginSaveFileTypes plugin = plugIn as IPluginSaveFileTypes;
                // The size is measured with the same protected-region filter the plugin will see.
                Context.WorksheetSize = Sheet.WorksheetResizer(Regions.filterProtected);
                if (Context.Async)
                    Regions.ProgressChanged += new ProgressEventHandler(Sheet.v_OnProgressChanged);
                WorksheetEditStatus prevStatus = Sheet.Status;

                try
                {
                    Sheet.Status = WorksheetEditStatus.Saving;

                    using (Transaction)
                    {
                        if (plugin.SaveFileType(Stream, Regions, Context))
                        {
                            // The sheet adopts the new file name and version only when the plugin
                            // can also open and update this extension. A save that does not meet
                            // this leaves the sheet's name and saved state unchanged.
                            if (Context.outside && DataFiles.IsHandledByPlugin(plugin, Context.Extension, FileBehavior.Open | FileBehavior.Update))
                            {
                                Sheet.Params.GeneratorVersion = TalviMex.Manager.GlobalProfile.Info.Version;
                                Sheet.Params.Title = Path.GetFileName(Context.FileName);
                                Sheet.Params.FileName = Context.FileName;
                                UpdateSupported = true;
                            }
                            Success = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    NotifyError(e, Context);
                }
                finally
                {
                    Sheet.Status = prevStatus;
                }

                // Both paths finish here: the stream is disposed and the temp file swapped in.
                FinalizeSave();
            }

            /// <summary>
            /// Closes the stream before the temp file is checked, so its length and the move see
            /// the finished file.
            /// </summary>
            private void FinalizeSave()
            {
                Stream.Dispose();
                
                if(Context.SaveInTempFile && File.Exists(Context.SaveFileName))
                {
                    // An empty temp file counts as a failed save, even if the plugin returned
                    // true.
                    if(new FileInfo(Context.SaveFileName).Length == 0)
                        Success = false;
                    if (Success)
                    {
                        // Only replace if save was successful!
                        File.Delete(Context.FileName);
                        // The target file is deleted before the temp file is moved into its place;
                        // a failed move is reported and turns the save into a failure.
                        try
                        {
                            File.Move(Context.SaveFileName, Context.FileName);
                        }
                        catch
                        {
                            if (!Context.SuppressUI)
                                TalviMex.Manager.MessageBox.Show(String.Format(TalviMex.Manager.GlobalProfile.FatalErrors[(int)TalviMex.Manager.ErrorSubCategories.SaveError], Context.SaveFileName));
                            else
                                 Context.RaiseError(String.Format(TalviMex.Manager.GlobalProfile.FatalErrors[(int)TalviMex.Manager.ErrorSubCategories.SaveError], Context.SaveFileName));
                            Success = false;                           
                        }
                    }
                    else
                        File.Delete(Context.SaveFileName);
                }

                // The history is marked saved only when the sheet adopted the file; a successful
                // save to another format changes neither the history nor the revision.
                if (Success && UpdateSupported)
                { 
                    Sheet.History.MarkAsSaved();
                    Sheet.Params.Revision = Context.Revision;
                }
                else if (!Sheet.History.IsSaved && !Success)
                {
                    // The save-failed message appears only when the history is not already marked
                    // saved.
                    if (!Context.SuppressUI)
                        TalviMex.Manager.MessageBox.Show(TalviMex.Manager.GlobalProfile.FatalErrors[(int)TalviMex.Manager.ErrorSubCategories.SaveFailed]);
                    else
                        Context.RaiseError(TalviMex.Manager.GlobalProfile.FatalErrors[(int)TalviMex.Manager.ErrorSubCategories.SaveFailed]);
                }

                // Completion is always reported through UpdateStatus, for both success and
                // failure.
                Context.UpdateStatus(Sheet, Success);
            }
        }

        #endregion
    }
}
