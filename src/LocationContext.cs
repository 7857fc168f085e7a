using System.Drawing;

namespace TalviMex.Control
{
    ///<summary>
    /// Класс, хранит информацию о текущей странице и смещении
    ///</summary>
    public class LocationContext
    {
        ///<summary>
        /// Содержит номер страницы минимальный количеством смещений
        ///</summary>
        public int PageIndex { get; private set; }

        ///<summary>
        /// Полное смещение с отступами страницы
        ///</summary>
        public Point Offset { get; private set; }

        ///<summary>
        /// Минимальный отступ между областями в контексте
        ///</summary>
        public int CollapsedHeight { get; private set; }

        ///<summary>
        /// Создает экземпляр класса
        ///</summary>
        ///<param name="pageIndex">Номер страницы</param>
        ///<param name="collapsedHeight">Минимальный отступ для данной страницы</param>
        ///<param name="offset">Полное смещение с учетом отступа страницы</param>
        public LocationContext(int pageIndex, int collapsedHeight, Point offset)
        {
            // The values are fixed at construction; a different page or offset needs a new
            // instance.
            PageIndex = pageIndex;
            CollapsedHeight = collapsedHeight;
            Offset = offset;
        }
    }
}
