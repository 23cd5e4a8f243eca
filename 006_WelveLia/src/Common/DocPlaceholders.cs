namespace WelveLia.Common
{
    /// <summary>
    /// Marker strings are matched against template text. Each value must stay exactly as written,
    /// Cyrillic included, and ProcessNameTitle keeps its angle brackets as part of the marker.
    /// </summary>
    public static class DocPlaceholders
    {
        /// <summary>
        /// Метки DAR-шаблона (регламент, отчёт) как ActionMarker (paragraph TipTap с textStyle на бейдже
        /// + text с этой меткой как контент). Сервер заменяет метку на значение в этом же узле.
        /// </summary>
        public static class DarTemplate
        {
            /// <summary> Название процесса в шапке документа. </summary>
            public const string ProcessNameTitle = "<Название процесса>";

            /// <summary> Название процесса в таблице свойств регламента и т.п. </summary>
            public const string ProcessNameTable = "НазваниеПроцесса";

            /// <summary>
            /// Marker for the process description; it is replaced in the same node like the others.
            /// </summary>
            public const string ProcessDescription = "ОписаниеПроцесса";

            /// <summary> ФИО сотрудника автора, положившего процесс на согласование. </summary>
            public const string PsuFact = "ПШЕФакт";

            /// <summary> Название целевой программы, в которую входит процесс (родитель в дереве). </summary>
            public const string TargetProgram = "ЦелеваяПрограмма";

            /// <summary> Описание целевой программы, в которую входит процесс. </summary>
            public const string TargetProgramDescription = "ЦелеваяПрограммаОписание";

            /// <summary> Таблица шагов высокого уровня (скрытый блок внутри шага с Папка ВУ = 1). </summary>
            public const string HighLevelStep = "ШагВысокогоУровня";

            /// <summary> Таблица дочерних шагов действий для шага ВУ с Папка ВУ = 1. </summary>
            public const string ActionInitStep = "ШагДействиеИнициализация";

            /// <summary> Описание действия в таблице дочерних шагов действий. </summary>
            public const string ActionDescription = "ОписаниеДействия";

            /// <summary>
            /// Marker without a summary; like the rest, it is replaced in place.
            /// </summary>
            public const string StepInit = "ШагИнициализация";
        }
    }
}
