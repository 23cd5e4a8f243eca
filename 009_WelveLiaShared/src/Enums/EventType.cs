namespace WelveLia.Shared.Enums;

/// <summary>
/// There are no explicit values: LeftClick is 0 and the rest follow declaration order, so inserting
/// or reordering members changes the numbers.
/// </summary>
public enum EventType
{
    /// <summary>
    /// Одиночный щелчок левой кнопкой мыши
    /// </summary>
    LeftClick,

    /// <summary>
    /// Двойной щелчок левой кнопкой мыши
    /// </summary>
    LeftDblClick,

    /// <summary>
    /// Одиночный щелчок правой кнопкой мыши
    /// </summary>
    RightClick,

    /// <summary>
    /// Нажатие клавиши на клавиатуре, сопровождаемое вводом текста
    /// </summary>
    TypeInto,

    /// <summary>
    /// Событие установки или потери фокуса с элемента контрола
    /// </summary>
    FocusChanged,

    /// <summary>
    /// Событие прокрутки колеса мыши на контроле вверх
    /// </summary>
    MouseWheelUp,

    /// <summary>
    /// Событие прокрутки колеса мыши на контроле вниз
    /// </summary>
    MouseWheelDown,

    /// <summary>
    /// Событие нажатия клавиши(-ш) или комбинации клавиш для выполнения команд(-ы) на клавиатуре
    /// </summary>
    KeyboardShortcut
}
