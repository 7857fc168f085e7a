namespace TalviMex.Control
{
    /// <summary>
    /// Статус курсора.
    /// </summary>
    public class CursorStatus
    {
        private int regionIndex;
        /// <summary>
        /// Номер области в документе, где находится курсор
        /// </summary>
        public int RegionIndex { get { return regionIndex; } set { regionIndex = value; } }

        /// <summary>
        /// Тип курсора
        /// </summary>
        public CursorType CursorType { get; set; }

        /// <summary>
        /// Создает экземпляр класса.
        /// </summary>
        /// <param name="regionIndex">Номер активной области в документе</param>
        /// <param name="cursorType">Тип курсора</param>
        public CursorStatus(int regionIndex, CursorType cursorType)
        {
            // The write goes through the setter, which stores into the private field.
            RegionIndex = regionIndex;
            CursorType = cursorType;
        }
    }

    /// <summary>
    /// Статус рабочего листа.
    /// </summary>
    public class WorksheetStatus
    {
        /// <summary>
        /// Статус страницы.
        /// </summary>
        public WorksheetEditStatus PageStatus { get; set; }

        /// <summary>
        /// Статус выделения страницы.
        /// </summary>
        public WorksheetSelectionStatus PageSelection { get; set; }

        /// <summary>
        /// Статус ctrl-выделения регионов
        /// </summary>
        public RegionSelectionStatus InCtrlSelection { get; set; }

        /// <summary>
        /// Статус буфера обмена.
        /// </summary>
        public ClipboardStatus ClipboardStatus { get; set; }

        /// <summary>
        /// Статус истории документа
        /// </summary>
        public HistoryManager.StepType UnReDoStatus { get; set; }

        private bool edited;
        /// <summary>
        /// Были ли изменения с этого документа
        /// </summary>
        public bool IsEdited { get { return edited; } set { edited = value; } }

        private bool locked;
        /// <summary>
        /// Защищен ли документ
        /// </summary>
        public bool IsLocked { get { return locked; } set { locked = value; } }

        /// <summary>
        /// Регион
        /// </summary>
        public RegionBase Region { get; set; }

        /// <summary>
        /// Текущая страница
        /// </summary>
        public int CurrentPageIndex { get; set; }

        /// <summary>
        /// Количество страниц
        /// </summary>
        public int PagesCount { get; set; }

        /// <summary>
        /// Создает экземпляр класса.
        /// </summary>
        /// <param name="pageStatus">Статус страницы.</param>
        /// <param name="clipboardStatus">Статус буфера обмена.</param>
        /// <param name="unReDoStatus">Статус истории документа.</param>
        /// <param name="edited">Были ли изменения с этого документа</param>
        /// <param name="inCtrlSelection">Статус ctrl-выделения регионов.</param>
        /// <param name="currentPageIndex">Текущая страница</param>
        /// <param name="pagesCount">Количество страниц</param>
        /// <param name="pageSelection">Статус выделения страницы</param>
        /// <param name="regionBase">Регион</param>
        /// <param name="locked">Состояние документа</param>
        public WorksheetStatus(WorksheetEditStatus pageStatus, WorksheetSelectionStatus pageSelection, RegionSelectionStatus inCtrlSelection, ClipboardStatus clipboardStatus
            , HistoryManager.StepType unReDoStatus, bool edited, RegionBase regionBase, bool locked, int currentPageIndex, int pagesCount)
        {
            // All fields are set in one call, so a status object captures a consistent snapshot.
            PageSelection = pageSelection;
            PageStatus = pageStatus;
            InCtrlSelection = inCtrlSelection;
            ClipboardStatus = clipboardStatus;
            UnReDoStatus = unReDoStatus;
            IsEdited = edited;
            IsLocked = locked;
            Region = regionBase;
            CurrentPageIndex = currentPageIndex;
            PagesCount = pagesCount;
        }
    }
}
