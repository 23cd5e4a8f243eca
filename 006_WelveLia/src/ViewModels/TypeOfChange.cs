/*
 * Change kinds where Create is 1 and the rest follow in order, so Restore is 5.
 */
namespace WelveLia.ViewModels;

public enum TypeOfChange
{
    Create = 1,
    Update,
    Delete,
    MoveOrResize,
    Restore
}
