namespace WelveLia.Common;

/// <summary>
/// Порядковый номер полей в таблицах (необходимо для правильной сортировки полей)
/// </summary>
public static class OrgStructFieldOrder
{
    /// <summary>
    /// Field order is per table, so values repeat across groups: Key and OrgUnitFk are both 1.
    /// </summary>
    public const int Key = 1; 
    public const int Main = 2; 
    public const int Reference = 3; 

    /// <summary>
    /// Представление зависимости ОвРс - ОсЕд
    /// </summary>
    public const int OrgUnitFk = 1; 
    public const int PositionFk = 2;
    
    /// <summary>
    /// Представление зависимости ОвРс - Должность
    /// </summary>
    public const int EmployeeFk = 3;     
    
    /// <summary>
    /// Представление зависимости БР - ОсЕд
    /// </summary>
    public const int BusinessRoleFkInOrgUnit = 2;    
    /// <summary>
    /// Business-role foreign keys take 2 to 4, one per link table.
    /// </summary>
    public const int BusinessRoleFkInPosition = 3;
    public const int BusinessRoleFkInEmployee = 4; 
}
