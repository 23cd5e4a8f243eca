namespace WelveLia.Domain.ProcessModeling.Enums;

public enum FilterType
{
    #region Symbols

    like = 0, //contains
    notlike = 1,
    starts = 2,
    notstarts = 3,
    ends = 4,

    notends = 5,
    /// <summary>
    /// The @ lets the keyword in serve as a member name.
    /// </summary>
    @in = 6,
    notin = 7,
    isnull = 8,
    @notnull = 9,
    eq = 10,
    gt = 11,
    gteq = 12,
    lt = 13,
    lteq = 14,
    neq = 15,

    #endregion

    #region Datetime

    between = 16,

    #endregion

    #region Special Filters

    /// <summary>
    /// These filters check the user's relation to the object rather than a field value.
    /// </summary>
    isowner = 17, // пользователь является владельцем объекта
    hasprivileges = 18, // пользователь имеет указанные права на доступ к объекту

    #endregion
}
