namespace WelveLia.Shared.Constants
{
    /// <summary>
    /// Типы маркеров для ребер диаграммы.
    /// </summary>
    public static class MarkerType
    {
        /// <summary>
        /// Закрытая стрелка (заполненная).
        /// </summary>
        public const string ArrowClosed = "arrowclosed";
        /// <summary>
        /// Открытая стрелка (линия).
        /// </summary>
        public const string ArrowLine = "arrowLine";
        /// <summary>
        /// Пустая стрелка.
        /// </summary>
        public const string ArrowEmpty = "arrowEmpty";
        /// <summary>
        /// Линия.
        /// </summary>
        public const string Line = "line";
        /// <summary>
        /// Круг.
        /// </summary>
        public const string Circle = "circle";
        /// <summary>
        /// Перечёркнутый круг.
        /// </summary>
        public const string Crossed = "crossed";
        /// <summary>
        /// Ромб.
        /// </summary>
        public const string Rhomb = "rhomb";
        /// <summary>
        /// Без маркера.
        /// </summary>
        public const string None = "none";
        /// <summary>
        /// Инициирующее сообщение.
        /// </summary>
        public const string MessageInitiating = "messageInitiating";
        /// <summary>
        /// Ответное сообщение.
        /// </summary>
        public const string MessageReply = "messageReply";
        /// <summary>
        /// Заполненный ромб.
        /// </summary>
        public const string FilledRhomb = "filledRhomb";
        /// <summary>
        /// Круглая стрелка.
        /// </summary>
        public const string ArrowRound = "arrowRound";
        /// <summary>
        /// Острый стрелка.
        /// </summary>
        public const string ArrowSharp = "arrowSharp";
        /// <summary>
        /// Композит (ромб).
        /// </summary>
        public const string Composite = "composite";
        /// <summary>
        /// Манифест (прямоугольник).
        /// </summary>
        public const string Manifest = "manifest";
        /// <summary>
        /// Развертывание (ромб).
        /// </summary>
        public const string Deploy = "deploy";
        /// <summary>
        /// Сборка (ромб)
        /// </summary>
        public const string Assembled = "assembled";
        /// <summary>
        /// Values mix all-lower-case (arrowclosed, circle) and camel case (filledCircle,
        /// arrowLine). Each string is an identifier exactly as written, so changing its case yields
        /// a different value. None is the literal text none, unlike EdgeType.EMPTY, which is empty.
        /// All values are public const and are embedded into callers at compile time.
        /// </summary>
        public const string FilledCircle = "filledCircle";
    }
}
