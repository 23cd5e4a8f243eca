 

/*
 * Defines lowercase snake_case string keys for named data slots: columns and rows, series and
 * categories, plain, X/Y, range, target, line and bar values, sorting, filters, coordinates, sizes
 * and labels. The values are bare constants with no lookup or validation, so a key's text must
 * match wherever the same slot is written or read.
 */
namespace WelveLia.Common
{
    public class DataTypesConstants 
    {
        public static class DataTypes
        {
            /// <summary>
            /// Each key equals its constant name in lowercase, for example VALUES_X gives
            /// "values_x".
            /// </summary>
            public const string COLUMNS = "columns";                                        //колонки
            public const string ROWS = "rows";                                              //строки
            public const string SERIES = "series";                                          //серии
            public const string CATEGORIES = "categories";                                  //категроии
            public const string VALUES = "values";                                          //значения
            public const string VALUES_X = "values_x";                                      //значения X
            public const string VALUES_Y = "values_y";                                      //значения Y
            public const string VALUES_MIN = "values_min";                                  //значения min
            public const string VALUES_MAX = "values_max";                                  //значения max
            public const string VALUES_TARGET = "values_target";                            //целевые значения
            public const string VALUES_LINE = "values_line";                                //значения для линии
            public const string VALUES_BAR = "values_bar";                                  //значения для гистограммы
            /// <summary>
            /// A single key serves both grouping and sorting, as its trailing note says.
            /// </summary>
            public const string SORTS = "sorts";                                            //значения для группировки и сортировки
            public const string FILTERS = "filters";                                        //значения для фильтров
            /// <summary>
            /// Latitude and longitude are separate keys, so each point needs an entry under both.
            /// </summary>
            public const string LATITUDES = "latitudes";                                    //широта
            public const string LONGITUDES = "longitudes";                                  //долгота
            public const string SIZES = "sizes";                                            //размер
            public const string LABELS = "labels";                                          //подписи
        }
    }
}
