namespace TalviMex.Control
{
    /// <summary>
    /// Информация о документе
    /// </summary>
    public class WorksheetInfo
    {
        /// <summary>
        /// Название
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Автор
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// Переводчик
        /// </summary>
        public string Translator { get; set; }

        /// <summary>
        /// Краткое описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Компания
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Ключевые слова
        /// </summary>
        public string Keywords { get; set; }

        /// <summary>
        /// Язык
        /// </summary>
        public string LanguageAbbr { get; set; }

        /// <summary>
        /// Создать экземпляр класса
        /// </summary>
        /// <param name="languageAbbr">Язык</param>
        public WorksheetInfo(string languageAbbr)
        {
            // Every other field starts as null until it is set.
            LanguageAbbr = languageAbbr;
        }
    }
}
