namespace WelveLia.Common
{
    public class StorageSettingsConstants
    {
        /// <summary>
        /// 5000 МиБ — запасное значение, если строка в БД отсутствует или не разобралась как число.
        /// </summary>
        public const long CAPACITY_DEFAULT_MIB = 5000L;

        public const string SETTINGS_TITLE = "Хранилище файлов";
        public const string CAPACITY_KEY = "Capacity";
        /// <summary>
        /// Capacity is a number in MiB. The 5000 MiB default is 5,242,880,000 bytes, above
        /// int.MaxValue, so byte sizes need long.
        /// </summary>
        public const string CAPACITY_TYPE = "number";
        public const string CAPACITY_TITLE = "Размер хранилища, MiB";
    }
}
