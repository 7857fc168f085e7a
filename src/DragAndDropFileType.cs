namespace TalviMex.Control
{
    ///<summary>
    /// Класс, описывающий действие при выбранном типе документа
    ///</summary>
    public class DragAndDropFileType : FileType
    {
        private DragAndDropAction action;
        /// <summary>
        /// The action for a dropped file of these types.
        /// </summary>
        public DragAndDropAction Action { get { return action; } private set { action = value; } }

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
