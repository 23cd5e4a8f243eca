/*
 * Tells whether an operation created a new item or updated an existing one.
 */
namespace WelveLia.Services.Interfaces;

public enum TypeOperationResult
{
    New,
    Update,
}
