using System;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// Параметры документа
    /// </summary>
    public class WorksheetParams 
    {
        /// <summary>
        /// Внутренний идентификатор документа
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Ревизия документа
        /// </summary>
        public int Revision { get; set; }

        /// <summary>
        /// Версия генератора (MathCanvas), создавшего данный документ
        /// </summary>
        public Version GeneratorVersion { get; set; }

        /// <summary>
        /// Заголовок документа
        /// </summary>
        public string Title { get { return title; } set { title = value; } }
        private string title;

        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Клавиатурное сочетание, связанное с документом
        /// </summary>
        public string Shortcut { get; set; }

        /// <summary>
        /// В документе включен автоматический пересчет
        /// </summary>
        public bool AutoEvaluation { get; set; }

        /// <summary>
        /// Система единиц измерения
        /// </summary>
        public string OutputUnitsSystem { get; set; }

        /// <summary>
        /// Иметь в виду, что при сборке нового документа могут быть факторы, служащие достаточным основанием для подавления его запоминания в истории
        /// </summary>
        public bool SuppressUI { get; set; }
		
        /// <summary>
        /// Creates default parameters
        /// </summary>
        public WorksheetParams()
        {
            // New parameters are stamped with the running application's version; loaders may
            // overwrite it.
            GeneratorVersion = GlobalProfile.Info.Version;
        }
	}
}
