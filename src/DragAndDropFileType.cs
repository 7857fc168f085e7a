namespace TalviMex.Control
{
    ///<summary>
    /// Класс, описывающий действие при выбранном типе документа
    ///</summary>
    public class DragAndDropFileType : FileType
    {
        private DragAndDropAction action;
        /// <summary>
        /// The action is private and write-only, so callers cannot read it back through this type.
        /// </summary>
        private DragAndDropAction Action { set { action = value; } }

        ///<summary>
        /// Создает экземпляр класса
        ///</summary>
        ///<param name="extensions">Массив строк, хранит расширения файлов</param>
        ///<param name="action">Возможное действие для данных типов файлов при Drag-and-drop</param>
        public DragAndDropFileType(string[] extensions, DragAndDropAction action)
            : base(string.Empty, extensions, FileBehavior.Open)
        {
            Action = action;
        }
    }
}
