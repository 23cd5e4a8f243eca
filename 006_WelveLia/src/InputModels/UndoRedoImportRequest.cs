/*
 * Names, by its creation id, the import that an undo or redo applies to.
 */
namespace WelveLia.InputModels;

public class UndoRedoImportRequest
{
    public Guid CreationId { get; set; }
}
